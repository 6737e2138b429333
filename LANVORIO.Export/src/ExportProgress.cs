/*
 * Tracks a weighted, multi-stage export and reports progress snapshots. Stages are planned with
 * Plan first, then Begin or Next selects a stage, and Item, Detail and More update its counters.
 * Each update builds an ExportProgress whose Fraction adds the weights of finished stages to the
 * current stage's weight scaled by its done/total ratio. Text messages go to a separate
 * IProgress<string>, and Messages wraps the tracker so each reported string counts as one item.
 */
namespace LANVORIO.Export;

public sealed record ExportStage(
    string Key,
    string Title,
    double Weight);

public sealed record ExportProgress(
    IReadOnlyList<ExportStage> Stages,
    int Current,
    string Detail,
    int Done,
    int Total,
    double Fraction)
{
    /// <summary>
    /// A stage without a known item count has no ratio, so it reads as indeterminate.
    /// </summary>
    public bool Indeterminate => Total <= 0;

    public double StageFraction
    {
        get
        {
            return Total <= 0
                ? 0
                : Math.Clamp((double) Done / Total, 0, 1);
        }
    }

    public ExportStage? Stage
    {
        get
        {
            // Current is -1 before any stage starts and equals the stage count once Next passes
            // the last stage; both give null.
            return Current < 0 || Current >= Stages.Count
                ? null
                : Stages[Current];
        }
    }
}

public sealed class ExportTracker
{
    private IProgress<ExportProgress> stages;
    private IProgress<string> text;
    private readonly List<ExportStage> _stages;
    private int _current;
    private int _done;
    private int _total;
    private bool _estimated;
    private string _detail;

    public ExportTracker(IProgress<ExportProgress> stages, IProgress<string> text) : base()
    {
        this.stages = stages;
        this.text = text;
        _stages = [];
        _current = -1;
        _detail = "";
    }

    public IReadOnlyList<ExportStage> Stages => _stages;
    public IProgress<string> Text => text;

    public ExportTracker Plan(string key, string title, double weight)
    {
        // Stages with zero or negative weight are dropped, so a later Begin with that key is
        // ignored.
        if (weight > 0) _stages.Add(new ExportStage(key, title, weight));
        return this;
    }

    public void Append(string key, string title, double weight)
    {
        Plan(key, title, weight);
    }

    public void Begin(string key, int total = 0, string detail = "", bool estimated = false)
    {
        int index = _stages.FindIndex(stage => stage.Key == key);
        if (index < 0) return;
        _current = index;
        _done = 0;
        _total = Math.Max(0, total);
        _estimated = estimated;
        _detail = detail;
        Send(null);
    }

    public void Item(string detail, string? message = null)
    {
        _detail = detail;
        if (_total > 0)
        {
            _done = Math.Min(_total, _done + 1);
            // An estimated total keeps growing so the bar never sits at full: with total 8, the
            // eighth item raises it to 8 + max(1, 8/4) = 10.
            if (_estimated && _done >= _total) _total = _done + Math.Max(1, _done / 4);
        }
        Send(message);
    }

    public void Detail(string detail, string? message = null)
    {
        _detail = detail;
        Send(message);
    }

    public void More(int items)
    {
        _total += Math.Max(0, items);
        Send(null);
    }

    public IProgress<string> Messages()
    {
        return new Progress(this);
    }

    public void Next(string? message = null)
    {
        // Stops at the stage count, where all weights count as finished and Fraction is 1.
        _current = Math.Min(_stages.Count, _current + 1);
        _done = _total = 0;
        _estimated = false;
        _detail = "";
        if (message is not null) text?.Report(message);
        if (stages is null || _stages.Count == 0) return;
        double total = _stages.Sum(stage => stage.Weight);
        stages.Report(new ExportProgress(
            _stages.ToArray(),
            _current,
            "",
            0,
            0,
            Math.Clamp(_stages.Take(_current).Sum(stage => stage.Weight) / total, 0, 1)));
    }

    private void Send(string? message)
    {
        if (message is not null) text?.Report(message);
        if (stages is null || _stages.Count == 0 || _current < 0 || _current >= _stages.Count) return;
        double total = _stages.Sum(stage => stage.Weight);
        double done = _stages.Take(_current).Sum(stage => stage.Weight);
        // With weights 1 and 3, stage 1 active and 2 of 4 items done, Fraction is (1 + 3 × 0.5) /
        // 4 = 0.625.
        double ratio = _total <= 0 ? 0 : (double) _done / _total;
        stages.Report(new ExportProgress(
            _stages.ToArray(),
            _current,
            _detail,
            _done,
            _total,
            Math.Clamp((done + _stages[_current].Weight * ratio) / total, 0, 1)));
    }

    private sealed class Progress(ExportTracker tracker) : IProgress<string>
    {
        private ExportTracker tracker = tracker;

        public void Report(string? value)
        {
            // Locking on the tracker serialises Item calls that arrive from several threads
            // through this wrapper.
            lock (tracker) tracker.Item("", value);
        }
    }
}
