/*
 * Points the environment's unique-id generator at a NpgIdentityProvider, so ids come from Postgres
 * sequences named by schema, prefix, IdentitySequenceName and the domain type, in that order.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class NpgIdentityProviderSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public string IdentitySequenceName { get; set; }

        public void Setup(EnvironmentProperties environment)
        {
            var provider = new NpgIdentityProvider(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix), this.IdentitySequenceName);
            environment.GenerateUniqueIdAsync = provider.GenerateDomainIdAsync;
        }
    }
}
