/*
 * Collects table rows with counters and a summary string; FilterIndex starts at -1 while the
 * counters start at 0.
 */
using System.Collections.Generic;
using Resources;

namespace Rendering
{
    internal sealed class TableSummary
    {
        public List<TableRow> Dong = new List<TableRow>();

        public int SoDang;
        public int SavedCount;
        public int SkippedCount;
        public int FailedCount;
        public string Summary = UiText.Empty2();

        public int FilterIndex = -1;
    }
}
