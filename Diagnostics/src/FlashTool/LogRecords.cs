namespace FlashTool
{
    // Small records handed to the session log and the JSON writer, which serialise their public
    // properties. The lower-case names are the JSON keys, in the style of the log's other events.

    /// <summary>A failure logged with its title and message.</summary>
    internal sealed class LogRecord<TTitle, TMessage>
    {
        public LogRecord(TTitle title, TMessage message) { this.title = title; this.message = message; }
        public TTitle title { get; }
        public TMessage message { get; }
    }

    /// <summary>A failure logged with its full text and whether it happened during a write.</summary>
    internal sealed class LogFlagRecord<TError, TFlag>
    {
        public LogFlagRecord(TError error, TFlag duringWrite) { this.error = error; this.duringWrite = duringWrite; }
        public TError error { get; }
        public TFlag duringWrite { get; }
    }

    /// <summary>An event that carries one reason.</summary>
    internal sealed class LogValue<TReason>
    {
        public LogValue(TReason reason) { this.reason = reason; }
        public TReason reason { get; }
    }

    /// <summary>A report's summary and its rows, written as one JSON object.</summary>
    internal sealed class ResultPair<TSummary, TRows>
    {
        public ResultPair(TSummary summary, TRows rows) { this.summary = summary; this.rows = rows; }
        public TSummary summary { get; }
        public TRows rows { get; }
    }
}
