// Stand-in for Photino.NET's PhotinoWindow, used off Windows where the native Photino library does
// not load. It is a console window: each line on standard input is a web message from the page,
// each message to the page is a line on standard output, Load/title/size calls are printed, file
// dialogs read a path line, and WaitForClose returns on Close() or at the end of input.
namespace Photino.NET;

public delegate bool NetClosingDelegate(object sender, EventArgs e);

public class PhotinoWindow
{
    private readonly List<EventHandler<string>> _messageHandlers = new();
    private readonly List<NetClosingDelegate> _closingHandlers = new();
    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly object _outputLock = new();
    private volatile bool _closed;

    public PhotinoWindow() : this(Console.In, Console.Out) { }

    /// <summary>A window on the given page input and output instead of the console.</summary>
    public PhotinoWindow(TextReader input, TextWriter output)
    {
        _input = input;
        _output = output;
    }

    public string Title { get; private set; } = string.Empty;
    public int Left { get; private set; }
    public int Top { get; private set; }
    public int Width { get; private set; } = 1280;
    public int Height { get; private set; } = 800;
    public bool Maximized { get; private set; }

    public PhotinoWindow SetTitle(string title) { Title = title; return Print($"title: {title}"); }
    public PhotinoWindow SetLeft(int left) { Left = left; return Print($"left: {left}"); }
    public PhotinoWindow SetTop(int top) { Top = top; return Print($"top: {top}"); }
    public PhotinoWindow SetWidth(int width) { Width = width; return Print($"width: {width}"); }
    public PhotinoWindow SetHeight(int height) { Height = height; return Print($"height: {height}"); }
    public PhotinoWindow SetMaximized(bool maximized) { Maximized = maximized; return Print($"maximized: {maximized}"); }
    public PhotinoWindow SetLogVerbosity(int verbosity) => this;

    public PhotinoWindow Load(string path) => Print($"load: {path}");
    public PhotinoWindow LoadRawString(string content) => Print($"load: (page, {content.Length} characters)");

    public PhotinoWindow RegisterWebMessageReceivedHandler(EventHandler<string> handler)
    {
        _messageHandlers.Add(handler);
        return this;
    }

    public PhotinoWindow RegisterWindowClosingHandler(NetClosingDelegate handler)
    {
        _closingHandlers.Add(handler);
        return this;
    }

    public void SendWebMessage(string message) => Print(message);

    public void Invoke(Action action) => action();

    public string[] ShowOpenFile(string title = "Choose file", string? defaultPath = null, bool multiSelect = false, (string Name, string[] Extensions)[]? filters = null)
    {
        var line = Ask($"dialog open file: {title}");
        return string.IsNullOrWhiteSpace(line) ? [] : line.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public string[] ShowOpenFolder(string title = "Select folder", string? defaultPath = null, bool multiSelect = false)
    {
        var line = Ask($"dialog open folder: {title}");
        return string.IsNullOrWhiteSpace(line) ? [] : [line.Trim()];
    }

    public string? ShowSaveFile(string title = "Save file", string? defaultPath = null, (string Name, string[] Extensions)[]? filters = null)
    {
        var line = Ask($"dialog save file: {title}");
        return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
    }

    /// <summary>
    /// Closes the window unless a closing handler cancels (returns true).
    /// </summary>
    public void Close()
    {
        if (_closingHandlers.Any(h => h(this, EventArgs.Empty)))
            return;
        _closed = true;
        Print("closed");
    }

    /// <summary>
    /// Runs the message loop: every input line goes to the message handlers until the window is
    /// closed or the input ends.
    /// </summary>
    public void WaitForClose()
    {
        while (!_closed)
        {
            var line = _input.ReadLine();
            if (line is null)
                break;
            if (line.Length == 0)
                continue;
            foreach (var handler in _messageHandlers.ToArray())
                handler(this, line);
        }
        _closed = true;
    }

    private string? Ask(string prompt)
    {
        Print(prompt);
        return _input.ReadLine();
    }

    private PhotinoWindow Print(string line)
    {
        lock (_outputLock)
        {
            _output.WriteLine(line);
            _output.Flush();
        }
        return this;
    }
}
