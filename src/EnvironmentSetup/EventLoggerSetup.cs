/*
 * Gives the environment an EventLogger whose data access uses the connection string found under
 * ConnectionName, with this setup's Schema and Prefix applied.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class EventLoggerSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            environment.EventLogger = new EventLogger(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix));
        }
    }
}
