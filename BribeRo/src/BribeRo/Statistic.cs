/*
 * Records usage actions with their time offset and duration, serializes them to a JSON array with
 * LitJson and hands the text to RevisionControl.SendStats. An instance collects entries through
 * addStat, grouped by action type. Send then delivers them on the calling thread, while Post
 * delivers them through an asynchronous delegate call. Both clear the collected entries first. The
 * static Add skips collection and posts one action with optional extra properties right away.
 * Every recording and sending path returns early when HostApp.IsEnterprise is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LitJson;
using amazon.lib;
using DorviLin;

namespace BribeRo {
    /// <summary>
    /// Designed to collect general usage statistics
    /// </summary>
    public class Statistic {
        public enum ActionType {
            issue_created,
            issue_picture_drawn,
            issue_create_cancelled,
            issues_filters_toggle,
            issues_chat_toggle,
            issues_info_toggle,
            issues_attachments_toggle,
            issues_delete_issue,
            issues_attach_image,
            issues_attach_document,
            issue_commented,
            issues_status_open,
            issues_status_inprogress,
            issues_status_solved,
            issues_status_closed,
            issues_edit_title,
            issues_edit_deadline,
            issues_edit_assignee,
            issues_edit_reporter,
            issues_edit_watchers,
            issues_edit_public,
            issues_edit_tags,
            issues_change_filter,
            issues_filter_by_tag,
            issues_filter_by_watchers,
            issues_export_native,
            issues_export_bcf,
            issues_import_native,
            issues_import_bcf,
            clash_import,
            clash_sync,
        }
        
        /// <summary>
        /// Offset is the number of seconds since the owning Statistic was created, and duration is
        /// in seconds; both are rounded to whole numbers.
        /// </summary>
        struct StatEntry {
            public ulong offset, duration;
        }

        DateTime startTime;

        /// <summary>
        /// Groups entries by action, each list in recording order. A list is created the first time
        /// its action is recorded.
        /// </summary>
        IDictionary<ActionType, IList<StatEntry>> statistic = new Dictionary<ActionType, IList<StatEntry>>();

        public Statistic() {
            startTime = DateTime.UtcNow;
        }

        public static void AddStat(ActionType type ) {
            AddStat(type, 0);
        }

        public static void AddStat(ActionType type, float duration) {

        }

        /// <summary>
        /// Sends one export action at once, in the form Post sends a batch, with its properties.
        /// </summary>
        public static void Add(vim.StatActionType type, float duration, IDictionary<string, string> properties = null) {
            if (vim.HostApp.IsEnterprise) {
                return;
            }
            // Builds a one-element array holding an object with "id", "duration" and, when
            // properties are given, an "event_properties" object with one string member per pair.
            var sb = new StringBuilder();
            var writer = new JsonWriter(sb);
            writer.WriteArrayStart();
            writer.WriteObjectStart();
            writer.WritePropertyName("id");
            writer.Write(type.ToString());
            writer.WritePropertyName("duration");
            // Convert.ToUInt64 rounds to the nearest whole number, with halves going to even, so
            // 1.6 gives 2 and 2.5 gives 2. A negative duration throws OverflowException.
            writer.Write(Convert.ToUInt64(Convert.ToDouble(duration)));
            if (properties != null) {
                writer.WritePropertyName("event_properties");
                writer.WriteObjectStart();
                foreach (var property in properties) {
                    writer.WritePropertyName(property.Key);
                    writer.Write(property.Value);
                }
                writer.WriteObjectEnd();
            }
            writer.WriteObjectEnd();
            writer.WriteArrayEnd();
            // A new instance is created only to reach post; its own collected entries are empty.
            new Statistic().post(sb.ToString());
        }

        public void addStat(ActionType type) {
            addStat(type, 0);
        }

        /// <summary>
        /// Add stat section
        /// </summary>
        /// <param name="type">Action type</param>
        /// <param name="duration">Action duration in seconds</param>
        public void addStat(ActionType type, float duration) {
            if (vim.HostApp.IsEnterprise) {
                return;
            }

            IDictionary<ActionType, IList<StatEntry>> dict = statistic;

            IList<StatEntry> list;
            if (!dict.TryGetValue(type, out list)) {
                list = new List<StatEntry>();
                dict.Add(type, list);
            }

            // For example, an action recorded 90.4 seconds after construction gets offset 90.
            double offset = (DateTime.UtcNow - startTime).TotalSeconds;

            StatEntry entry = new StatEntry() {
                offset = Convert.ToUInt64(offset),
                duration = Convert.ToUInt64(Convert.ToDouble(duration))
            };
            list.Add(entry);
        }

        bool IsStatisticEmpty { get { return statistic.Count == 0; } }

        /// <summary>
        /// Writes one object per entry with id, offset and duration, grouped by action in
        /// dictionary order. Any exception is logged and turned into an empty string, which Send
        /// and Post then skip.
        /// </summary>
        string SerializeStatistic() {
            StringBuilder sb;
            JsonWriter writer;
            String retVal;
            try {
                sb = new StringBuilder();
                writer = new JsonWriter(sb);
                writer.PrettyPrint = true;
                writer.WriteArrayStart();
                foreach (var pair in statistic) {
                    IList<StatEntry> list = pair.Value;
                    if ((list != null) && (list.Count != 0)) {
                        ActionType act = pair.Key;
                        foreach (var se in list) {
                            writer.WriteObjectStart();

                            writer.WritePropertyName("id");
                            writer.Write(act.ToString());

                            writer.WritePropertyName("offset");
                            writer.Write(se.offset);

                            writer.WritePropertyName("duration");
                            writer.Write(se.duration);

                            writer.WriteObjectEnd();
                        }
                    }
                }
                writer.WriteArrayEnd();
                retVal = sb.ToString();
            }
            catch (Exception ex) {
                SLog.Write("{0}", ex);
                retVal = string.Empty;
            }
            return retVal;
        }

        void ClearStatistic() {
            statistic.Clear();
        }

        delegate void Delegate_send(string stats);

        void send(string stats) {
            RevisionControl.SendStats("Evvirel Issue Tracker", stats);
        }

        /// <summary>
        /// Runs send on a thread-pool thread through the delegate's BeginInvoke. The callback calls
        /// EndInvoke, so a failure inside send surfaces there and is discarded without reaching the
        /// caller.
        /// </summary>
        void post(string stats) {
            Delegate_send func = new Delegate_send(send);

            func.BeginInvoke(stats, (ar) => {
                try {
                    func.EndInvoke(ar);
                }
                catch (Exception ex) {
                    ex.ToString();
                }
            }, null);
        }

        /// <summary>
        /// Sends on the calling thread and returns only after SendStats does.
        /// </summary>
        public void Send() {
            if (vim.HostApp.IsEnterprise) {
                return;
            }

            if (IsStatisticEmpty) {
                return;
            }
            string stats = this.SerializeStatistic();
            // Entries are cleared before the result is checked, so a failed serialization drops
            // them instead of keeping them for a later attempt.
            this.ClearStatistic();

            if (string.IsNullOrEmpty(stats)) {
                return;
            }

            send(stats);
        }

        /// <summary>
        /// Works like Send, except that delivery goes through post and the caller does not wait for
        /// it.
        /// </summary>
        public void Post() {
            if (vim.HostApp.IsEnterprise) {
                return;
            }

            if (IsStatisticEmpty) {
                return;
            }

            string stats = this.SerializeStatistic();
            this.ClearStatistic();

            if (string.IsNullOrEmpty(stats)) {
                return;
            }

            post(stats);
        }
    }
}
