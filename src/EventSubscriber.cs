/*
 * Polls the published_events table and hands each new event to the handlers registered in the
 * environment, keeping a checkpoint per instance and environment in last_handled_event. Start
 * launches a background loop that reads the checkpoint every second and then repeatedly calls
 * ProcessFirstAsync. That method pulls the single next event after the given sequence id, advances
 * the stored checkpoint, deserializes the event from JSON using its stored type name and passes it
 * to PublishEventAsync. Stop and the application-ending event set a flag that ends the loop after
 * its current pass, and a loop number lets Start retire an earlier loop.
 */
using Apparatus;
using Npgsql;
using NpgsqlCommon;
using EvreTo;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace EvreTo.NpgsqlDbProviders
{
    public class EventSubscriber : IDisposable
    {
        private ISingleDatabaseAccess _dbAccess;
        private readonly EnvironmentProperties environment;

        #region SQL
        /// <summary>
        /// The last_handled_event statements are keyed by instance id and environment name, so each
        /// running instance keeps its own position in the event stream for each environment.
        /// </summary>
        private readonly string insertLastEventPulledSql = "INSERT INTO {SCHEMA}{PREFIX}last_handled_event (event_seq_id, event_id, instance_id, environment_name) values (:event_seq_id, :event_id, :instance_id, :environment_name)";
        private readonly string lastEventSeqPullSql = "select event_seq_id from {SCHEMA}{PREFIX}last_handled_event where instance_id=:instance_id and environment_name=:environment_name";
        /// <summary>
        /// Both pull queries return at most one row, the one with the lowest sequence id; this
        /// unfiltered one is used when there is no checkpoint yet.
        /// </summary>
        private readonly string pullEventSql = "select event_seq_id, event_id, event_name, event_details from {SCHEMA}{PREFIX}published_events order by event_seq_id limit 1";
        private readonly string pullEventWithWhereSql = "select event_seq_id, event_id, event_name, event_details from {SCHEMA}{PREFIX}published_events where event_seq_id>:event_seq_id order by event_seq_id limit 1";
        private readonly string updateLastEventPulledSql = "UPDATE {SCHEMA}{PREFIX}last_handled_event SET event_seq_id=:event_seq_id, event_id=:event_id WHERE instance_id=:instance_id AND environment_name=:environment_name";

        #endregion SQL
        /// <summary>
        /// Pause between polling passes; each pass drains every pending event before sleeping.
        /// </summary>
        private readonly TimeSpan waitSpan = TimeSpan.FromSeconds(1);

        public EventSubscriber(EnvironmentProperties environment, ISingleDatabaseAccess dbAccess)
        {
            this.environment = environment;
            _dbAccess = dbAccess;

            // The placeholders are resolved once here, so every later call reuses the finished
            // query text.
            pullEventSql = _dbAccess.ReplaceSchemaAndPrefix(pullEventSql);
            pullEventWithWhereSql = _dbAccess.ReplaceSchemaAndPrefix(pullEventWithWhereSql);
            lastEventSeqPullSql = _dbAccess.ReplaceSchemaAndPrefix(lastEventSeqPullSql);
            updateLastEventPulledSql = _dbAccess.ReplaceSchemaAndPrefix(updateLastEventPulledSql);
            insertLastEventPulledSql = _dbAccess.ReplaceSchemaAndPrefix(insertLastEventPulledSql);

            // Hooked so that the loop stops when the application ends; Dispose unhooks it again.
            ApplicationEnvironment.ApplicationEnding += ApplicationEnvironment_ApplicationEnding;
        }

        private void ApplicationEnvironment_ApplicationEnding(object sender, EventArgs e)
        {
            this.Stop();
        }

        #region Single Event Processing
        /// <summary>
        /// isRunning blocks a second ProcessFirstAsync call while one is in flight, stopThis ends
        /// the polling loop, and loopNumber tags each loop so that Start can retire an older one.
        /// </summary>
        private bool isRunning;
        private bool stopThis;
        private int loopNumber;
        private Thread thread;

        public void Dispose()
        {
            this.Stop();
            ApplicationEnvironment.ApplicationEnding -= ApplicationEnvironment_ApplicationEnding;
        }

        public async Task<(bool, long)> ProcessFirstAsync(long lastHandledEventSequenceId)
        {
            // A stopped or busy subscriber reports no progress, which ends the caller's draining
            // loop without moving the checkpoint.
            if (this.stopThis || this.isRunning)
            {
                return (false, lastHandledEventSequenceId);
            }
            this.isRunning = true;
            try
            {
                PublishedEvents publishedEvents = await this.PullFromDbAsync(lastHandledEventSequenceId);

                if (publishedEvents == null)
                {
                    return (false, lastHandledEventSequenceId);
                }

                // The event id lives in its own column, so it is copied onto the deserialized
                // event before any handler sees it.
                publishedEvents.Event.EventId = publishedEvents.EventId;
                lastHandledEventSequenceId = publishedEvents.EventSeqId;
                await this.PublishEventAsync(publishedEvents.Event);

                return (true, lastHandledEventSequenceId);
            }
            finally
            {
                this.isRunning = false;
            }
        }

        public async Task<PublishedEvents> PullFromDbAsync(long lastHandledEventSequenceId)
        {
            PublishedEvents publishedEvents = null;
            IDataReader reader = null;
            try
            {
                // Any value of -1 or below means there is no checkpoint, so the first published
                // event is pulled.
                if (lastHandledEventSequenceId > -1)
                {
                    reader = await this._dbAccess.ExecuteReaderAsync(pullEventWithWhereSql, new NpgsqlParameter("event_seq_id", lastHandledEventSequenceId));
                }
                else
                {
                    reader = await this._dbAccess.ExecuteReaderAsync(pullEventSql);
                }
            }
            catch (Exception e)
            {
                // Query failures are logged and reported as no event, which ends the current pass.
                Coordinator.Logger.Error(e);
                return null;
            }

            string eventTypeName = string.Empty;
            try
            {
                while (reader.Read())
                {
                    var eventSeqId = reader.GetInt64(0);
                    var eventId = reader.GetInt64(1);
                    eventTypeName = reader.GetString(2);
                    var eventType = Type.GetType(eventTypeName);

                    // The stored checkpoint is advanced before the event is deserialized or
                    // handled, so an event that then fails to load here is not pulled again on
                    // later passes.
                    await this.UpdateLastHandleInDbAsync(eventSeqId, eventId);

                    Coordinator.Logger.Trace("Loading Event EventId: {0}, Type:{1}, InstanceId: {2}, Environment: {3}", eventId, eventType, Coordinator.Execution.InstanceId, this.environment.Name);
                    publishedEvents = new PublishedEvents
                    {
                        EventSeqId = reader.GetInt64(0),
                        EventId = reader.GetInt64(1),
                        Event = (EventBase)eventType.ObjectFromJson(reader.GetString(3)),
                    };
                }
            }
            catch (Exception exEvent)
            {
                // eventTypeName is still empty here if the failure came before the type name was
                // read.
                Coordinator.Logger.Error(exEvent, "Error Loading Event InstanceId: {0}, Environment: {1}, of event type: {2}", Coordinator.Execution.InstanceId, this.environment.Name, eventTypeName);
            }
            finally
            {
                reader.CloseSafely();
            }

            return publishedEvents;
        }

        public void Start()
        {
            // The new loop number makes any earlier loop end after its current pass.
            this.Stop();
            this.stopThis = false;
            // The thread receives the new loop number as its state, and CheckForEventAsync
            // compares it with loopNumber on every pass.
            this.thread = new Thread(async state => await this.CheckForEventAsync(state));
            this.thread.Start(++this.loopNumber);
        }

        public void Stop()
        {
            // This only sets the flag: the loop finishes its current pass and its sleep before
            // exiting, and the thread is not joined.
            this.stopThis = true;
        }

        /// <summary>
        /// Overridable hook for delivering an event; the default only runs the handlers registered
        /// in this environment.
        /// </summary>
        protected virtual async Task PublishEventAsync(EventBase @event)
        {
            await this.CallLocalHandlersAsync(@event);
        }

        protected async Task CallLocalHandlersAsync(EventBase @event)
        {
            // Handlers are looked up by the event's runtime type, not by the declared EventBase
            // type.
            var localHandlers = this.environment.GetEventHandlers(@event.GetType());
            if (localHandlers != null)
            {
                foreach (var handler in localHandlers)
                {
                    // Each handler is awaited in turn and its failure is logged, so one throwing
                    // handler does not stop the rest.
                    try
                    {
                        await handler(@event);
                    }
                    catch (Exception ex)
                    {
                        Coordinator.Logger.Error(ex, "EventSubscriber (Npgsql)- Event handler error for - CommandId : {0}, Environment {1}, Instance: {2}, EventId: {3}, Hander: {4}", @event.CommandId, @event.EnvironmentName, Coordinator.Execution.InstanceId, @event.EventId, handler.FullNameWithAssembly());
                    }
                }
            }
        }
        #endregion Single Event Processing

        private async Task CheckForEventAsync(object state)
        {
            // state is the loop number given at Start; once Start runs again the numbers differ
            // and this loop exits.
            while (!this.stopThis && (int)state == this.loopNumber)
            {
                await this.ProcessPendingInQueueAsync();
                // Thread.Sleep blocks the current thread for the full wait between passes.
                Thread.Sleep(this.waitSpan);
            }
        }

        public async Task ProcessPendingInQueueAsync()
        {
            try
            {
                // The checkpoint is read from the database once per pass, and within the pass the
                // sequence id is carried in memory. Example: with checkpoint 41 and events 42 and
                // 43 published, the calls get 41, 42 and 43, and the last finds nothing and ends
                // the pass.
                long lastHandledEventSequenceId = await this.GetLastHandledEventSequenceIdAsync();
                var continueProcessing = await this.ProcessFirstAsync(lastHandledEventSequenceId);
                while (continueProcessing.Item1)
                {
                    lastHandledEventSequenceId = continueProcessing.Item2;
                    continueProcessing = await this.ProcessFirstAsync(lastHandledEventSequenceId);
                }
            }
            catch (Exception e)
            {
                // Errors are logged so that the polling loop survives and tries again on the next
                // pass.
                Coordinator.Logger.Error(e);
            }
        }

        private async Task<long> GetLastHandledEventSequenceIdAsync()
        {
            // The value is read as int and widened to long; the -1 passed with the query matches
            // the no-checkpoint value that PullFromDbAsync tests for.
            return await this._dbAccess.ExecuteScalarAsync<int>(this.lastEventSeqPullSql, -1, new NpgsqlParameter("instance_id", Coordinator.Execution.InstanceId), new NpgsqlParameter("environment_name", this.environment.Name));
        }

        private async Task UpdateLastHandleInDbAsync(long lastSeqId, long eventId)
        {
            // An update that touches no row means this instance and environment have no checkpoint
            // yet, so a row is inserted instead.
            var count = await this._dbAccess.ExecuteNonQueryAsync(this.updateLastEventPulledSql, new NpgsqlParameter("event_seq_id", lastSeqId), new NpgsqlParameter("event_id", eventId), new NpgsqlParameter("instance_id", Coordinator.Execution.InstanceId), new NpgsqlParameter("environment_name", this.environment.Name));
            if (count < 1)
            {
                await this._dbAccess.ExecuteNonQueryAsync(this.insertLastEventPulledSql, new NpgsqlParameter("event_seq_id", lastSeqId), new NpgsqlParameter("event_id", eventId), new NpgsqlParameter("instance_id", Coordinator.Execution.InstanceId), new NpgsqlParameter("environment_name", this.environment.Name));
            }
        }
    }

    /// <summary>
    /// Carries one pulled row: the deserialized event plus its event id and sequence id.
    /// </summary>
    public class PublishedEvents
    {
        public EventBase Event { get; set; }
        public long EventId { get; set; }
        public long EventSeqId { get; set; }
    }
}
