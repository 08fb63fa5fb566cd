using System.Text.RegularExpressions;

namespace OBMENIA.Audio.Managers;

/// <summary>
/// Reduces a stack trace to its first few of our own frames, innermost first,
/// as "Type.Method" names joined by " &lt;- ".
///
/// Only frames of the project's own namespace are kept. MoveNext is trimmed
/// and compiler-generated names are reduced so a frame names the method that
/// was written rather than the compiler's state machine or closure.
/// </summary>
internal static class CallerChain
{
    /// <summary>
    /// Matches names like "&lt;Foo&gt;b__12_2" or "&lt;Foo&gt;d__5" and captures the written method
    /// name Foo.
    /// </summary>
    private static readonly Regex GeneratedName = new(@"<(\w+)>\w__[\w]+");
    /// <summary>
    /// Strips closure-class segments "&lt;&gt;c." and "&lt;&gt;c__DisplayClass…." so the frame
    /// keeps its declaring type.
    /// </summary>
    private static readonly Regex ClosureType = new(@"<>c(__DisplayClass[\w]+)?\.");

    public static string Describe(string stackTrace, int maxFrames = 3)
    {
        var frames = new List<string>();

        foreach (var raw in stackTrace.Split('\n'))
        {
            var frame = raw.Trim();
            // Only frames from the OBMENIA namespace are kept; framework and library frames are
            // skipped.
            if (!frame.StartsWith("at OBMENIA.", StringComparison.Ordinal))
                continue;

            // "at Namespace.Type.Method(params) [+0x1a] in File.cs:line N"
            var method = frame[3..];
            var args = method.IndexOf('(');
            if (args >= 0) method = method[..args];
            // Cuts a native offset suffix such as " + 0x1a" that remains when the frame has no
            // parameter list.
            var offset = method.IndexOf(" + 0x", StringComparison.Ordinal);
            if (offset >= 0) method = method[..offset];

            // MoveNext's declaring type names the compiler's state machine, which
            // is noise for anyone reading the frame.
            if (method.EndsWith(".MoveNext", StringComparison.Ordinal))
                method = method[..^".MoveNext".Length];

            method = ClosureType.Replace(method, "");
            method = GeneratedName.Replace(method, "$1"); // <Foo>b__12_2 -> Foo

            // Keeps only the last two segments, e.g. "OBMENIA.Audio.Managers.Foo.Bar" becomes
            // "Foo.Bar".
            var parts = method.Split('.');
            var name = parts.Length >= 2
                ? $"{parts[^2]}.{parts[^1]}"
                : method;

            // Adjacent repeats collapse, as when a state machine and its closure reduce to the
            // same name, so they don't fill the frame budget.
            if (frames.Count > 0 && frames[^1] == name)
                continue;

            frames.Add(name);
            if (frames.Count == maxFrames)
                break;
        }

        // Empty input or no matching frame gives "unknown" rather than an empty string.
        return frames.Count > 0
            ? string.Join(" <- ", frames)
            : "unknown";
    }
}
