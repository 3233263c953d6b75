/*
 * Declares an empty sealed class with no members or behaviour.
 */
namespace Stubs {
    internal sealed class Placeholder {
    }
}
