/*
 * Installs a CommandLogger as the environment's command logger, backed by a NpgsqlDataAccess built
 * from the connection string named by ConnectionName, with Schema and Prefix.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class CommandLoggerSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            environment.CommandLogger = new CommandLogger(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix));
        }
    }
}
