/*
 * Registers a WaitableCommandQueue on the configured Postgres connection as the environment's
 * waitable command queue, which also lets callers check whether a command is still pending.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class WaitableCommandQueueSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            environment.WaitableCommandQueue = new WaitableCommandQueue(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix));
        }
    }
}
