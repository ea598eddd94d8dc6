// Stand-in for the host framework's data and dependency-injection markers.
using System;
using System.Threading.Tasks;

namespace Fake.DependencyInjection
{
    /// <summary>Classes with this marker are registered as transient by the module loader.</summary>
    public interface ITransientDependency
    {
    }
}

namespace Fake.Data
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConnectionStringNameAttribute : Attribute
    {
        public ConnectionStringNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Fake.Data.Seeding
{
    public interface IDataSeedContributor
    {
        Task SeedAsync();
    }
}
