/*
 * A FoldingSection that also keeps the range of its header name. Both constructors use the shared
 * FoldName label, and the shorter one passes no previous marker.
 */
using RenteTix;
using FoldingCore;
using Markers2;
using Markers3;

namespace Headers
{
  internal class HeaderFolding : FoldingSection
  {
    public static string FoldName = TextCodec.DecodeBase64("LgAuAC4A");
    /// <summary>
    /// Set once in the constructor and not changed afterwards.
    /// </summary>
    public readonly TextRange headerNameRange;

    public HeaderFolding(FoldingManager foldingEngine, LinkedMarker prevFolder, int offset, TextRange headerNameRange)
      : base(foldingEngine, prevFolder, offset, HeaderFolding.FoldName)
    {
      this.headerNameRange = headerNameRange;
    }

    public HeaderFolding(FoldingManager foldingEngine, int offset, TextRange headerNameRange)
      : this(foldingEngine, null, offset, headerNameRange)
    {
    }
  }
}
