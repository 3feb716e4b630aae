using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using ObriRo.Accessors;
using SqlServerStandIn;
using Xunit;

// The core keeps its state in statics (MigrationSettings), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriRo.Tests
{
    /// <summary>
    /// A hand-made double of an interface: each member named answers with its function of the call's
    /// arguments; any other member throws.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Dictionary<string, Func<object[], object>> m_answers;

        public static T With(params (string Member, Func<object[], object> Answer)[] answers)
        {
            T fake = Create<T, Fake<T>>();
            ((Fake<T>)(object)fake).m_answers = answers.ToDictionary(a => a.Member, a => a.Answer);
            return fake;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            return m_answers.TryGetValue(method.Name, out var answer)
                ? answer(args)
                : throw new NotImplementedException($"{typeof(T).Name}.{method.Name} was not expected");
        }
    }

    /// <summary>
    /// An active network interface with no unicast address, as an IPv6-only or tunnel adapter may be.
    /// </summary>
    public sealed class InterfaceWithoutIPv4 : NetworkInterface
    {
        public override IPInterfaceProperties GetIPProperties() => new Properties();

        private sealed class Properties : IPInterfaceProperties
        {
            public override UnicastIPAddressInformationCollection UnicastAddresses => new NoAddresses();
            public override IPAddressInformationCollection AnycastAddresses => throw new NotSupportedException();
            public override IPAddressCollection DhcpServerAddresses => throw new NotSupportedException();
            public override IPAddressCollection DnsAddresses => throw new NotSupportedException();
            public override string DnsSuffix => throw new NotSupportedException();
            public override GatewayIPAddressInformationCollection GatewayAddresses => throw new NotSupportedException();
            public override bool IsDnsEnabled => throw new NotSupportedException();
            public override bool IsDynamicDnsEnabled => throw new NotSupportedException();
            public override MulticastIPAddressInformationCollection MulticastAddresses => throw new NotSupportedException();
            public override IPAddressCollection WinsServersAddresses => throw new NotSupportedException();
            public override IPv4InterfaceProperties GetIPv4Properties() => throw new NotSupportedException();
            public override IPv6InterfaceProperties GetIPv6Properties() => throw new NotSupportedException();
        }

        private sealed class NoAddresses : UnicastIPAddressInformationCollection
        {
        }
    }

    /// <summary>
    /// A ZVM database in the SQL Server stand-in, on a free loopback port, read through the core's own
    /// ExternalDbAccessor.
    /// </summary>
    public sealed class StandInDatabase : IDisposable
    {
        private const string c_user = "zvm_user";
        private const string c_password = "StandIn-pa55";
        private readonly string m_file = Path.GetTempFileName();
        private readonly TdsServer m_server;

        public StandInDatabase(string setupSql)
        {
            m_server = new TdsServer(m_file, c_user, c_password, 0);
            m_server.Start();
            string server = $"127.0.0.1,{m_server.Port}";
            Accessor = new ExternalDbAccessor(server, "zvm", c_user, c_password);
            using var connection = new SqlConnection($"Server={server};Database=zvm;User Id={c_user};Password={c_password};");
            connection.Open();
            new SqlCommand(setupSql, connection).ExecuteNonQuery();
        }

        public IDbAccessor Accessor { get; }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            m_server.Dispose();
            File.Delete(m_file);
        }
    }
}
