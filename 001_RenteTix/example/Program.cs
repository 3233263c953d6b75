// A window holding a RenteTix.TextBox with C# text: type, select, fold, undo (Ctrl+Z) and the rest.
using System;
using System.Windows;
using RenteTix;

class Program
{
    /// <summary>
    /// WPF needs the main thread to be a single-threaded apartment before any of its UI objects are
    /// created.
    /// </summary>
    [STAThread]
    static void Main()
    {
        var application = new Application();
        var editor = new RenteTix.TextBox
        {
            LanguageMode = LanguageModes.CSharp,
            IsCurrentLineHighlighted = true
        };
        // Lines end in \r\n; the sample holds a two-line block comment and nested braces, giving
        // the editor multi-line text to work on.
        editor.Document.TextContent =
            "/* A block comment\r\n   over two lines */\r\n" +
            "class Greeter\r\n{\r\n    // Says hello.\r\n    public string Greet(string name)\r\n    {\r\n" +
            "        return \"Hello, \" + name;\r\n    }\r\n}\r\n";
        // Called only after TextContent is assigned, because what these two calls clear is what
        // that assignment left behind.
        editor.Document.ResetDirtyLines();
        editor.UndoManager.Clear();

        // Run shows the window and blocks until the application shuts down.
        application.Run(new Window { Title = "RenteTix example", Width = 700, Height = 450, Content = editor });
    }
}
