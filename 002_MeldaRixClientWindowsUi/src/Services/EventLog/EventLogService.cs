/*
 * Reads recent entries from a named Windows event log, newest first, filtered by provider, level
 * and age. ReadLogs turns the EventSource value into provider names and builds an XML query
 * through GetQuery. GetQuery joins the provider filter, the level filter and a time filter with
 * AndFilters. ReadLogs then retargets the query from the placeholder log name and yields one
 * EventLog per record. Because ReadLogs is an iterator, the reader is only opened once enumeration
 * starts. It is disposed when enumeration ends or the enumerator is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Util.Extensions;

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
    public class EventLogService : IEventLogService
    {
        private static readonly string LogTag = $"[{nameof(EventLogService)}]";
        
        private readonly ILogger logger;

        public EventLogService(ILogger logger)
        {
            this.logger = logger;
        }

        public IEnumerable<EventLog> ReadLogs(string logName, TimeSpan howOld, EventSource eventSources,
            StandardEventLevel[] eventLevels)
        {
            this.logger.Info($"{LogTag} LogName: {logName}, HowOld: {howOld}, EventSources: {eventSources}");
            // Provider names are the descriptions GetDescriptions returns for eventSources. Each
            // one becomes a Provider @Name term.
            var providerNames = eventSources.GetDescriptions(true).ToArray();
            // GetQuery always targets "Application". Only the double-quoted occurrences are
            // replaced, so both Path attributes point at logName. Provider names sit inside single
            // quotes and are left untouched.
            var query = GetQuery(howOld, providerNames, eventLevels).Replace("\"Application\"", $"\"{logName}\"");

            // Reading in reverse returns the newest events first.
            var eventLogQuery = new EventLogQuery(logName, PathType.LogName, query)
            {
                ReverseDirection = true
            };

            using var logReader = new EventLogReader(eventLogQuery);

            for (var evt = logReader.ReadEvent(); evt != null; evt = logReader.ReadEvent())
            {
                var record = evt as EventLogRecord;
                // A missing creation time becomes DateTime.MinValue, and a missing level becomes
                // 0.
                var entry = new EventLog
                {
                    CreationTime = record.TimeCreated ?? DateTime.MinValue,
                    Description = record.FormatDescription(),
                    EventId = record.Id,
                    EventLevel = (StandardEventLevel)(record.Level ?? 0),
                    LogName = logName,
                    ProviderName = record.ProviderName
                };
                yield return entry;
            }
        }

        private string GetQuery(TimeSpan howOld, string[] sources, StandardEventLevel[] eventLevels)
        {
            var providerFilters  = GetProviderQuery(sources);
            var eventLevelFilters = GetEventLevelQuery(eventLevels);
            // The less-than sign is written as an XML entity because the filter is embedded in XML
            // text. timediff gives milliseconds since the event, so a howOld of 2 hours yields a
            // limit of 7200000.
            var timeFilter = $"TimeCreated[timediff(@SystemTime) &lt;= {howOld.TotalMilliseconds}]";

            var filter = AndFilters(providerFilters, eventLevelFilters, timeFilter);
            this.logger.Info($"{LogTag} using filter: {filter}");
            // Example filter: Provider[@Name = 'A' or @Name = 'B'] and (Level=2 or Level=3) and
            // TimeCreated[...], all inside System[...].
            return @$"
                <QueryList>
                    <Query Id=""0"" Path=""Application"">
                        <Select Path = ""Application"">*[System[{filter}]]</Select>
                    </Query>
                </QueryList>";
        }

        private string GetProviderQuery(string[] sources)
        {
            if (sources.Length == 0) return string.Empty;
            if (sources.Length == 1) return $"Provider[@Name = '{sources[0]}']";
            
            var sb = new StringBuilder();
            for (var i = 0; i < sources.Length - 1; i++)
            {
                sb.Append($"@Name = '{sources[i]}' or ");
            }
            sb.Append($"@Name = '{sources[sources.Length - 1]}'");
            return $"Provider[{sb}]";
        }

        /// <summary>
        /// Builds a string query for filtering event logs based on the specified event levels.
        /// </summary>
        /// <param name="eventLevels">An array of StandardEventLevel representing the event levels to filter by.</param>
        /// <returns>The constructed query string.</returns>
        private string GetEventLevelQuery(StandardEventLevel[] eventLevels)
        {
            var eventLevelValues = eventLevels.Select(eventLevel => (int)eventLevel).ToList();
            // For example, Error and Informational give the values 2, 4 and 0.
            if (eventLevels.Contains(StandardEventLevel.Informational))
            {
                // Also include 0 - Log Always
                eventLevelValues.Add(0);
            }

            // An empty level array adds no level filter, so every level matches.
            if (eventLevelValues.Count == 0) return string.Empty;
            // A single level, such as Warning, gives Level=3.
            if (eventLevelValues.Count == 1) return $"Level={eventLevelValues[0]}";

            var sb = new StringBuilder();
            for (var i = 0; i < eventLevelValues.Count - 1; i++)
            {
                sb.Append($"Level={eventLevelValues[i]} or ");
            }

            sb.Append($"Level={eventLevelValues[eventLevelValues.Count - 1]}");
            // The parentheses keep the "or" terms together. Without them, the "and" joining the
            // other filters would bind tighter and change the meaning.
            return $"({sb})";
        }

        /// <summary>
        /// Blank filters are skipped except the last one, which is always appended. In GetQuery the
        /// last filter is the time filter, which is never blank, so no trailing "and" appears. For
        /// example, ("", "(Level=2 or Level=3)", "TimeCreated[...]") gives "(Level=2 or Level=3)
        /// and TimeCreated[...]".
        /// </summary>
        private string AndFilters(params string[] filters)
        {
            if (filters.Length == 0) return string.Empty;
            if (filters.Length == 1) return filters[0];

            var sb = new StringBuilder();
            for (var i = 0; i < filters.Length - 1; i++)
            {
                if (!string.IsNullOrWhiteSpace(filters[i]))
                {
                    sb.Append($"{filters[i]} and ");
                }
            }
            sb.Append(filters[filters.Length - 1]);

            return sb.ToString();
        }
    }
}
