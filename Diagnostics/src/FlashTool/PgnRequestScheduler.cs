/*
 * Polls a fixed list of PGNs on a timer driven by the caller. Each RunCycle call moves due entries
 * into a FIFO queue and sends at most one queued request, with sends at least 0.03 apart (30 ms in
 * the summary's units). Times are plain doubles compared with the caller's now value, so first-due
 * times and periods must use that same clock. The staggered first-due values of 12 to 18 spread
 * the initial requests out.
 */
namespace FlashTool
{
    /// <summary>
    /// Hỏi định kỳ một danh sách PGN: mỗi PGN có chu kỳ và lúc tới hạn riêng,
    /// các câu hỏi xếp hàng và gửi cách nhau ít nhất 30 ms.
    /// </summary>
    internal class PgnRequestScheduler
    {
        private readonly PgnSchedule[] _ds;

        /// <summary>Số câu đã gửi.</summary>
        public int SentCount;

        private readonly System.Collections.Generic.Queue<uint> _hang = new System.Collections.Generic.Queue<uint>();
        /// <summary>
        /// The value -1 marks that nothing has been sent yet, so the first send skips the spacing
        /// check.
        /// </summary>
        private double _guiCuoi = -1d;

        public PgnRequestScheduler()
        {
            _ds = new PgnSchedule[]
            {
                CreateSchedule(64981u, 10d, 12d),
                CreateSchedule(64878u, 10d, 13d),
                CreateSchedule(65253u, 60d, 15d),
                CreateSchedule(65257u, 60d, 15d),
                CreateSchedule(65261u, 60d, 15d),
                CreateSchedule(65214u, 60d, 16d),
                CreateSchedule(65255u, 60d, 16d),
                CreateSchedule(65201u, 60d, 16d),
                CreateSchedule(64920u, 60d, 17d),
                CreateSchedule(65230u, 60d, 17d),
                CreateSchedule(64952u, 60d, 17d),
                CreateSchedule(65216u, 60d, 18d)
            };
        }

        private static PgnSchedule CreateSchedule(uint pgn, double period, double firstDue)
        {
            return new PgnSchedule { Pgn = pgn, Period = period, NextDue = firstDue };
        }

        public string DescribeSchedule()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (PgnSchedule item in _ds)
            {
                text.Append(text.Length > 0 ? Resources.UiText.ListSeparator() : Resources.UiText.Empty2())
                    .Append(item.Pgn)
                    .Append('/')
                    .Append(item.Period)
                    .Append('s');
            }
            return text.ToString();
        }

        public void RunCycle(double now, System.Func<bool> canSend, AdapterTools.FrameSender send, System.Action<string> log)
        {
            if (!AdapterTools.HoiPgnDinhKy)
            {
                return;
            }

            bool? ready = null;
            for (int i = 0; i < _ds.Length; i++)
            {
                if (now < _ds[i].NextDue)
                {
                    continue;
                }
                // canSend is called lazily, at most once per cycle, and only when some entry is
                // due.
                if (!ready.HasValue)
                {
                    ready = canSend();
                }
                if (!ready.Value)
                {
                    // When sending is not possible, the entry is retried 5 later instead of
                    // waiting a full period.
                    _ds[i].NextDue = now + 5d;
                }
                else
                {
                    _ds[i].NextDue = now + _ds[i].Period;
                    // Skipping a PGN that is already queued keeps duplicates out when sends fall
                    // behind the schedule.
                    if (!_hang.Contains(_ds[i].Pgn))
                    {
                        _hang.Enqueue(_ds[i].Pgn);
                    }
                }
            }

            if (_hang.Count == 0)
            {
                return;
            }
            if (_guiCuoi >= 0d && now - _guiCuoi < 0.03)
            {
                return;
            }

            // The timestamp and dequeue happen before send, so a send that throws still counts for
            // spacing, and that PGN is not requested again until its next period.
            _guiCuoi = now;
            uint pgn = _hang.Dequeue();
            try
            {
                send(pgn, 255);
                // The increment runs only after send returns, so SentCount counts successful sends
                // and the schedule is logged at most once, on the first one.
                if (SentCount++ == 0 && log != null)
                {
                    log(Resources.UiText.ScheduleStarted() + DescribeSchedule());
                }
            }
            catch (System.Exception ex)
            {
                if (log != null)
                {
                    log(Resources.UiText.PgnRequestFailed() + pgn.ToString() + Resources.UiText.ErrorSeparator() + ex.Message);
                }
            }
        }

        /// <summary>
        /// PgnSchedule is a struct, so RunCycle must write NextDue through _ds[i]; updating a copy
        /// would leave the array unchanged.
        /// </summary>
        private struct PgnSchedule
        {
            public uint Pgn;
            public double Period;
            public double NextDue;
        }
    }
}
