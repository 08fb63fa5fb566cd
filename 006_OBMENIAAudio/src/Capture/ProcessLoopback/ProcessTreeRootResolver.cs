/*
 * Picks one PID from a process-tree snapshot to pass to process-tree loopback capture. Resolve
 * indexes the nodes by PID, then tries four choices in order. First, it climbs from a hint PID
 * that is present in the snapshot. Next, it takes the newest-started root among the roots of nodes
 * that have an audio session, then the newest-started node whose parent is outside the snapshot.
 * Finally, it climbs from the first node. ClimbToRoot follows parent links until a parent is
 * missing or a PID repeats.
 */
namespace OBMENIA.Audio.Capture.ProcessLoopback;

/// <summary>
///   プロセスツリーのノード。
/// </summary>
internal readonly record struct ProcessTreeNode(
    uint Pid,
    uint ParentPid,
    DateTime StartTime,
    bool HasAudioSession);

/// <summary>
///   <see cref="ProcessTreeNode"/>のスナップショットからルート候補PIDを絞り込む純粋関数。
/// </summary>
/// <remarks>
///   <para>ProcessLoopbackはプロセスツリー単位(INCLUDE_TARGET_PROCESS_TREE)でキャプチャされるため、
///   親がヘルパー子を並走させた場合でも、ここで決めたルートを指定すれば
///   leaf...root全体の音声を1ストリームに束ねられる。</para>
///   <list type="number">
///     <item><description><see cref="ProcessTreeNode.HasAudioSession"/>が立っているノードのルートを優先する。</description></item>
///     <item><description>複数が該当する場合は最新の<see cref="ProcessTreeNode.StartTime"/>を採用する。</description></item>
///   </list>
///   <para>Windowsに依存しない実装としてここにまとめている。</para>
/// </remarks>
internal static class ProcessTreeRootResolver
{
    /// <summary>
    ///   ルート候補PIDを返す。
    /// </summary>
    /// <param name="snapshot">ツリーのスナップショット。空ならPID 0</param>
    /// <param name="pidHint">任意で指定するPIDヒント。<see langword="null"/>は自動選択</param>
    /// <returns>ROOT候補1つ。<paramref name="snapshot"/>が空ならPID 0</returns>
    public static uint Resolve(IReadOnlyList<ProcessTreeNode> snapshot, uint? pidHint)
    {
        if (snapshot.Count == 0)
        {
            return 0;
        }

        // If a PID appears twice, the last node listed is kept.
        var byPid = new Dictionary<uint, ProcessTreeNode>(snapshot.Count);
        foreach (var n in snapshot)
        {
            byPid[n.Pid] = n;
        }

        // 明示指定: ヒントのPIDからルートまで遡る
        if (pidHint is > 0 && byPid.ContainsKey(pidHint.Value))
        {
            return ClimbToRoot(pidHint.Value, byPid);
        }

        // A hint of 0, or one absent from the snapshot, falls through to here. Session holders are
        // compared by their tree roots' start times, not their own.
        ProcessTreeNode? bestSession = null;
        foreach (var node in snapshot)
        {
            if (!node.HasAudioSession)
            {
                continue;
            }

            // For example, A (pid 10, parent outside, oldest) has an audio child B (20), and C
            // (30, parent outside, newer) has no session. B climbs to 10, so 10 is returned even
            // though C started later.
            var root = byPid[ClimbToRoot(node.Pid, byPid)];
            // On equal start times the first root found is kept, since only a strictly later start
            // replaces it.
            if (bestSession is null || root.StartTime > bestSession.Value.StartTime)
            {
                bestSession = root;
            }
        }

        if (bestSession is { } picked)
        {
            return picked.Pid;
        }

        // Reached only when no node has an audio session.
        ProcessTreeNode? bestRoot = null;
        foreach (var node in snapshot)
        {
            if (IsRoot(node, byPid) &&
                (bestRoot is null || node.StartTime > bestRoot.Value.StartTime))
            {
                bestRoot = node;
            }
        }

        if (bestRoot is { } rootNode)
        {
            return rootNode.Pid;
        }

        // ROOTが見つからない（親子が循環している）場合は先頭から遡る
        return ClimbToRoot(snapshot[0].Pid, byPid);
    }

    /// <summary>親がスナップショット外ならROOTとみなす。</summary>
    private static bool IsRoot(ProcessTreeNode node, Dictionary<uint, ProcessTreeNode> byPid)
    {
        return !byPid.ContainsKey(node.ParentPid);
    }

    /// <summary>
    /// Returns the highest ancestor reachable inside the snapshot, or pid itself when pid or its
    /// parent is absent.
    /// </summary>
    private static uint ClimbToRoot(uint pid, Dictionary<uint, ProcessTreeNode> byPid)
    {
        var seen = new HashSet<uint>();
        var cur = pid;
        while (true)
        {
            // For example, the chain 5 → 6 → 5 adds 5 and 6, then meets 5 again and returns 5.
            if (!seen.Add(cur))
            {
                // Parent cycle (PID reuse): abandon climb.
                return cur;
            }

            if (!byPid.TryGetValue(cur, out var node))
            {
                return cur;
            }

            if (!byPid.ContainsKey(node.ParentPid))
            {
                return cur;
            }

            cur = node.ParentPid;
        }
    }
}
