using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using ObriRo.Accessors;
using Xunit;

namespace ObriRo.Tests
{
    public class ZenritoRemoteAccessorTests
    {
        // Plays "sudo docker" on the appliance: cp copies the ZVM common DLL out of the service container, exec runs
        // sqlcmd, which answers that no database exists when its password came as one argument.
        private const string c_sudo = @"#!/bin/sh
case ""$2"" in
  cp) cp ""$ZVM_COMMON_DLL"" ""$4/${3##*/}"" ;;
  exec) while [ ""$1"" != ""-P"" ]; do shift; done; [ ""$3"" = ""-Q"" ] && echo 0 ;;
esac
";

        [Fact]
        public void IsDatabaseExists_HandsSqlcmdThePasswordWholeThroughTheShell()
        {
            string home = Directory.CreateTempSubdirectory("obriro-appliance-").FullName;
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // A version before U4, whose sa password has characters that the shell would take as redirections.
                string dll = Path.Combine(home, "common.dll");
                var assembly = new PersistedAssemblyBuilder(new AssemblyName("Ixdavan.Zvm.Common") { Version = new Version(10, 0, 30, 7) }, typeof(object).Assembly);
                assembly.DefineDynamicModule("Ixdavan.Zvm.Common.dll");
                assembly.Save(dll);
                string sudo = Path.Combine(home, "bin", "sudo");
                Directory.CreateDirectory(Path.GetDirectoryName(sudo));
                File.WriteAllText(sudo, c_sudo);
                File.SetUnixFileMode(sudo, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Environment.SetEnvironmentVariable("ZVM_COMMON_DLL", dll);
                Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(sudo) + ":" + path);

                var accessor = new ZenritoRemoteAccessor(new LocalShellConnection(home), ZenritoDeploymentPlatform.Docker);

                Assert.False(accessor.IsDatabaseExists());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("ZVM_COMMON_DLL", null);
                Directory.Delete(home, true);
            }
        }
    }
}
