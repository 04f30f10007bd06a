/*
 * Assigns a Postgres-backed CommandQueue to the environment, its data access built from the
 * connection string named by ConnectionName together with Schema and Prefix.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class CommandQueueSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            environment.CommandQueue = new CommandQueue(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix));
        }
    }
}
