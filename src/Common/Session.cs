/*
 * Describes weekly trading sessions and converts them to and from strings of the form
 * "count:begin,end,settlement,dribble,reset;...". Begin and end are minutes from Sunday midnight,
 * DayOfWeek 0, in exchange time. Sessions either parses such a string or expands built-in US
 * equity templates over Monday to Friday; either way each Session stores its start as a UTC hour
 * and minute. The offset in exchangeMinutesFromUTC is shared: init subtracts it and BuildSessions
 * adds it back, so a parsed string serializes to the same minutes. GetSessionsBySessionType builds
 * a separate plain list from its own templates.
 */
namespace QuadaRo.MarketData.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// Hour and Minutes are the UTC start within Day, and Duration is in minutes. StartTime and
    /// EndTime repeat the times as "HH:mmZ" text, and EndDay is the day the session ends.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// A day index times this gives the start of that day within the week.
        /// </summary>
        internal const int minutes_in_a_day = 1440;

        public string Name { get; set; }
        public DayOfWeek Day { get; set; }
        public int Hour { get; set; }
        public int Minutes { get; set; }
        public int Duration { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public DayOfWeek EndDay { get; set; }
        public string Type { get; set; }
        public IList<DayOfWeek> Days { get; set; }

        /// <summary>
        /// These three values pass through to the serialized string unchanged; Reset is written as
        /// 1 or 0 and parsed as true only for exactly 1.
        /// </summary>
        public int Settlement { get; set; }
        public int Dribble { get; set; }
        public bool Reset { get; set; }
    }

    public class Sessions : Collection<Session>
    {
        /// <summary>
        /// Exchange offset from UTC in minutes, negative west of UTC. BuildSessions uses it unless
        /// given its own zone.
        /// </summary>
        private int exchangeMinutesFromUTC;

        /// <summary>
        /// Parses a session string of the form "count:begin,end,settlement,dribble,reset;..."
        /// with begin and end given in minutes since the start of the week.
        /// </summary>
        public Sessions(string session_string, int exchangeMinutesFromUTC)
        {
            // Must be set before init, which subtracts it from every parsed time.
            this.exchangeMinutesFromUTC = exchangeMinutesFromUTC;
            init(session_string);
        }

        private enum SessionPosition { Begin, End, Settlement, Dribble, Reset }

        /// <summary>
        /// Reads the Eastern offset for the current moment, so the UTC hours depend on whether
        /// daylight saving applies at construction, and only whole hours are kept. In winter the
        /// offset is -5 h, so the 9:30 open becomes Hour 14 and exchangeMinutesFromUTC is -300.
        /// This throws if the system has no zone with that id.
        /// </summary>
        public Sessions(SessionType type = SessionType.Default)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            TimeSpan offset = zone.GetUtcOffset(DateTime.Now);
            exchangeMinutesFromUTC = (offset.Hours * 60);

            // Each case lists one day's sessions in start order, and Add_Sessions copies them to
            // Monday through Friday; for example, USEQPreAndPost yields 15 sessions. Only the last
            // session of each day has Reset set.
            switch (type)
            {
                case SessionType.Default:
                    {
                        var days = Week_Days;
                        var sessions = new List<Session>()
                        {
                            new Session()
                            {
                                Hour = 9 - offset.Hours,
                                Minutes = 30,
                                Duration = 390,
                                Settlement = 0,
                                Dribble = 2,
                                Reset = true
                            }
                        };
                        Add_Sessions(days, sessions);
                        break;
                    }
                case SessionType.USEQPre:
                    {
                        var days = Week_Days;
                        var sessions = new List<Session>()
                        {
                            new Session()
                            {
                                Hour = 8 - offset.Hours,
                                Minutes = 0,
                                Duration = 90,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = false
                            },
                            new Session()
                            {
                                Hour = 9 - offset.Hours,
                                Minutes = 30,
                                Duration = 390,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = true
                            }
                        };
                        Add_Sessions(days, sessions);
                        break;
                    }
                // The post session starts at 16:00 Eastern, which is Hour 21 UTC in winter. Its
                // end passes midnight UTC, so Add_Sessions moves EndDay to the next day.
                case SessionType.USEQPost:
                    {
                        var days = Week_Days;
                        var sessions = new List<Session>()
                        {
                            new Session()
                            {
                                Hour = 9 - offset.Hours,
                                Minutes = 30,
                                Duration = 390,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = false
                            },
                            new Session()
                            {
                                Hour = 16 - offset.Hours,
                                Minutes = 0,
                                Duration = 240,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = true
                            }
                        };
                        Add_Sessions(days, sessions);
                        break;
                    }
                case SessionType.USEQPreAndPost:
                    {
                        var days = Week_Days;
                        var sessions = new List<Session>()
                        {
                            new Session()
                            {
                                Hour = 8 - offset.Hours,
                                Minutes = 0,
                                Duration = 90,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = false
                            },
                            new Session()
                            {
                                Hour = 9 - offset.Hours,
                                Minutes = 30,
                                Duration = 390,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = false
                            },
                            new Session()
                            {
                                Hour = 16 - offset.Hours,
                                Minutes = 0,
                                Duration = 240,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = true
                            }
                        };
                        Add_Sessions(days, sessions);
                        break;
                    }
            }
        }

        /// <summary>
        /// Repeats each template for Monday to Friday with the same time arithmetic as
        /// Add_Sessions. Settlement, Dribble and Reset are not copied and keep their defaults.
        /// </summary>
        public static List<Session> GetSessionsBySessionType(SessionType type)
        {
            var sub_sessions = CreateSessions(type);
            var sessions = new List<Session>();

            if(!sub_sessions.Any())
                return sessions;

            foreach (var day in Week_Days)
            {
                foreach (var subSession in sub_sessions)
                {
                    // Minutes from the start of Day to the session end; past 1440 this moves
                    // EndDay forward, and EndTime wraps with % 24.
                    int subSessionEndTotalMinutes = subSession.Hour * 60 + subSession.Minutes + subSession.Duration;

                    sessions.Add(new Session()
                    {
                        Day = day,
                        Hour = subSession.Hour,
                        Minutes = subSession.Minutes,
                        Duration = subSession.Duration,
                        StartTime = subSession.Hour.ToString("00") + ":" + subSession.Minutes.ToString("00") + "Z",
                        EndTime = ((subSessionEndTotalMinutes) / 60 % 24).ToString("00") + ":" + ((subSessionEndTotalMinutes) % 60).ToString("00") + "Z",
                        EndDay = (DayOfWeek)((subSessionEndTotalMinutes / Session.minutes_in_a_day) + (int)day),
                    });
                }
            }

            return sessions;
        }

        /// <summary>
        /// Uses its own templates, separate from the constructor's. USEQPre gives only the
        /// pre-market session and USEQPost only the post-market one. USEQPreAndPost, having no
        /// case, gives an empty list.
        /// </summary>
        private static List<Session> CreateSessions(SessionType type)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            TimeSpan offset = zone.GetUtcOffset(DateTime.Now);
            var sessions = new List<Session>();

            switch (type)
            {
                case SessionType.Default:
                    {
                        sessions = new List<Session>()
                        {
                            new Session()
                            {
                                Hour = 9 - offset.Hours,
                                Minutes = 30,
                                Duration = 390,
                                Settlement = 0,
                                Dribble = 2,
                                Reset = true
                            }
                        };
                        break;
                    }
                case SessionType.USEQPre:
                    {
                        sessions = new List<Session>()
                        {
                            new Session()
                            {
                                Hour = 8 - offset.Hours,
                                Minutes = 0,
                                Duration = 90,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = false
                            }
                        };
                        break;
                    }
                case SessionType.USEQPost:
                    {
                        sessions = new List<Session>()
                        {
                            new Session()
                            {
                                Hour = 16 - offset.Hours,
                                Minutes = 0,
                                Duration = 240,
                                Settlement = 0,
                                Dribble = 0,
                                Reset = true
                            }
                        };
                        break;
                    }
            }
            return sessions;
        }

        /// <summary>
        /// Read-only because every instance and both session builders share this one list.
        /// </summary>
        private static readonly IList<DayOfWeek> Week_Days;
        static Sessions()
        {
            var list = new List<DayOfWeek>();
            list.Add(DayOfWeek.Monday);
            list.Add(DayOfWeek.Tuesday);
            list.Add(DayOfWeek.Wednesday);
            list.Add(DayOfWeek.Thursday);
            list.Add(DayOfWeek.Friday);

            Week_Days = new ReadOnlyCollection<DayOfWeek>(list);
        }

        /// <summary>
        /// Appends one session per day and template, in day order then template order. For a winter
        /// post session on Friday, the end total is 21*60+240 = 1500 minutes. That gives EndTime
        /// "01:00Z" and EndDay 1500/1440 + 5, which is Saturday.
        /// </summary>
        public void Add_Sessions(IList<DayOfWeek> days, List<Session> sessions)
        {
            foreach (var day in days)
            {
                foreach (var subSession in sessions)
                {
                    int subSessionEndTotalMinutes = subSession.Hour * 60 + subSession.Minutes + subSession.Duration;

                    Add(new Session()
                    {
                        Day = day,
                        Hour = subSession.Hour,
                        Minutes = subSession.Minutes,
                        Duration = subSession.Duration,
                        StartTime = subSession.Hour.ToString("00") + ":" + subSession.Minutes.ToString("00") + "Z",
                        EndTime = ((subSessionEndTotalMinutes) / 60 % 24).ToString("00") + ":" + ((subSessionEndTotalMinutes) % 60).ToString("00") + "Z",
                        EndDay = (DayOfWeek)((subSessionEndTotalMinutes / Session.minutes_in_a_day) + (int)day),
                        Settlement = subSession.Settlement,
                        Dribble = subSession.Dribble,
                        Reset = subSession.Reset,
                    });
                }
            }
        }

        /// <summary>
        /// Writes "count:" followed by one entry per session. A given tz replaces the exchange
        /// offset with its current offset, minutes included. For a winter Default Monday session
        /// the begin is 1440 + 14*60 + 30 - 300 = 2010 and the end is 2400, giving
        /// "2010,2400,0,2,1".
        /// </summary>
        public string BuildSessions(TimeZoneInfo tz = null)
        {
            string sessions = string.Format("{0}:", this.Count());
            int offsetMinutes = exchangeMinutesFromUTC;
            if (tz != null)
            {
                var offset = tz.GetUtcOffset(DateTime.Now);
                offsetMinutes = offset.Hours * 60 + offset.Minutes;
            }
            foreach (var session in this)
            {
                int ssb = ((int)session.Day * Session.minutes_in_a_day) + session.Hour * 60 + session.Minutes + offsetMinutes;      // to return date in TZ of exchange we extend SSB/SSE with offset constant
                int sse = ssb + session.Duration;
                sessions = sessions + string.Format("{0},{1},{2},{3},{4}", ssb, sse, session.Settlement, session.Dribble, session.Reset ? 1 : 0) + ";";
            }
            // Removes the trailing ';'. With no sessions the string is "0:", so this removes the
            // colon and returns "0".
            return sessions.Substring(0, sessions.Length - 1);
        }

        /// <summary>
        /// The count before ':' is never compared with the entries. A string without ':' fails at
        /// ElementAt(1) with ArgumentOutOfRangeException.
        /// </summary>
        void init(string session_string)
        {
            var countDelimiter = new char[] { ':' };
            var sessionDelimiter = new char[] { ';' };
            var fieldDelimiter = new char[] { ',' };
            var sub_sessions = session_string.Split(countDelimiter).ElementAt(1);  // the "session string" part
            var sessions = sub_sessions.Split(sessionDelimiter);
            if (sessions.Count() == 0)
            {
                throw new ArgumentOutOfRangeException("Invalid session string: '{0}'", session_string);
            }
            else
            {
                foreach (var session in sessions)
                {
                    var sub_session = session.Split(fieldDelimiter);
                    // Input must not end with ';', because the empty last entry has one field and
                    // fails this check.
                    if (sub_session.Count() != 5)
                    {
                        throw new ArgumentOutOfRangeException("Invalid sub-session string: '{0}'", session);
                    }

                    // Converts exchange week minutes to UTC; non-numeric text throws
                    // FormatException. For example, 2010 and 2400 with offset -300 become 2310 and
                    // 2700, both on day 1, Monday.
                    int session_begin = Convert.ToInt32(sub_session.ElementAt((int)SessionPosition.Begin)) - exchangeMinutesFromUTC;
                    int session_end = Convert.ToInt32(sub_session.ElementAt((int)SessionPosition.End)) - exchangeMinutesFromUTC;
                    DayOfWeek day = (DayOfWeek)(session_begin / Session.minutes_in_a_day);
                    DayOfWeek endDay = (DayOfWeek)(session_end / Session.minutes_in_a_day);

                    int weekStart = (int)day * Session.minutes_in_a_day;				// normalizes the week start to the number of minutes since midnight sunday

                    // For begin 2310, weekStart is 1440, so Hour is 870/60 = 14 and Minutes is
                    // 2310 % 60 = 30. The week-total % 60 is valid because each day start is a
                    // multiple of 60. The end 2700 gives EndTime "21:00Z".
                    Session item = new Session()
                    {
                        Day = day,
                        Hour = (session_begin - weekStart) / 60,
                        Minutes = session_begin % 60,
                        Duration = session_end - session_begin,
                        StartTime = ((session_begin - weekStart) / 60).ToString("00") + ":" + (session_begin % 60).ToString("00") + "Z",
                        EndTime = ((session_end - weekStart) / 60 % 24).ToString("00") + ":" + (session_end % 60).ToString("00") + "Z",
                        EndDay = endDay,
                        Settlement = Convert.ToInt32(sub_session.ElementAt((int)SessionPosition.Settlement)),
                        Dribble = Convert.ToInt32(sub_session.ElementAt((int)SessionPosition.Dribble)),
                        Reset = Convert.ToInt32(sub_session.ElementAt((int)SessionPosition.Reset)) == 1
                    };

                    Add(item);
                }
            }
        }
    }
}
