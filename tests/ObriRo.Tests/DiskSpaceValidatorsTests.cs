/*
 * Tests the free-space validators with faked accessors. The storage properties make the database
 * provider LocalDB or SQL Server, and faked checkers report the free space. The local check needs
 * 12288 MB with LocalDB and less with SQL Server. The external check needs twice the database's
 * size on every disk the database reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriRo.Accessors;
using ObriRo.Validators;
using Xunit;

namespace ObriRo.Tests
{
    public class DiskSpaceValidatorsTests
    {
        private static IZvmLocalAccessor LocalZvm(string provider)
        {
            return Fake<IZvmLocalAccessor>.With(("ReadStoragePropertiesXml", _ => ZenritoValidatorsTests.StorageProperties(provider)));
        }

        [Theory]
        [InlineData("LocalDB", 12288L, "")]
        [InlineData("LocalDB", 12287L, "Not enough free disk space, only 12287 MB available of the 12288 MB required.")]
        [InlineData("SqlServer", 2048L, "")]
        [InlineData("SqlServer", -1L, FreeDiskSpaceValidator.ValidationExceptionErrorMessage)]
        public void FreeDiskSpaceValidator_NeedsMoreRoomWhenTheDatabaseIsLocal(string provider, long freeMegabytes, string message)
        {
            // Answers only for the application folder. A negative amount throws instead, and the
            // validator reports that with its exception message.
            var checker = Fake<IFreeDiskSpaceChecker>.With(("GetFreeSpaceInMB",
                args => (string)args[0] == AppContext.BaseDirectory && freeMegabytes >= 0 ? freeMegabytes : throw new UnauthorizedAccessException()));

            ValidationResult result = new FreeDiskSpaceValidator(LocalZvm(provider), checker).Validate();

            Assert.Equal(message == "", result.IsValid);
            Assert.Equal(message, result.ErrorMessage);
        }

        /// <summary>
        /// With LocalDB the check passes even though no disk list is given. The zvm database is
        /// 3000 MB, so each disk needs 6000 MB, and D with 5999 fails, shown as 5.999 GB.
        /// </summary>
        [Theory]
        [InlineData("LocalDB", null, "")]
        [InlineData("SqlServer", "C:6000", "")]
        [InlineData("SqlServer", "C:7000 D:5999", "at least 6 GB available, but disk D only has 5.999 GB available")]
        [InlineData("SqlServer", "", "Unable to retrieve relevant metrics from the External DB")]
        public void ExternalDatabaseFreeSpaceValidator_NeedsTwiceTheDatabaseOnEveryDisk(string provider, string disks, string message)
        {
            // An empty disk list makes the metrics call throw, which the validator reports as
            // unable to retrieve metrics.
            var database = Fake<IDbAccessor>.With(
                ("GetDatabaseSizeInMB", args => (string)args[0] == "zvm" ? 3000 : throw new ArgumentException("database name")),
                ("GetAvailableSpaceOnDisksInMB", _ => disks == "" ? throw new InvalidOperationException("no metrics") :
                    disks.Split(' ').Select(d => (d.Split(':')[0], long.Parse(d.Split(':')[1]))).ToList()));

            ValidationResult result = new ExternalDatabaseFreeSpaceValidator(database, LocalZvm(provider)).Validate();

            Assert.Equal(message == "", result.IsValid);
            Assert.Contains(message, result.ErrorMessage);
        }
    }
}
