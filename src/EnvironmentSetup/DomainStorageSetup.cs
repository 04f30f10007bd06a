/*
 * Sets the environment's domain storage to a DomainStorage over Postgres, using the connection
 * string looked up by ConnectionName and the configured Schema and Prefix.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class DomainStorageSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            environment.DomainStorage = new DomainStorage(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix));
        }
    }
}
