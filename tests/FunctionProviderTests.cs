/*
 * Tests drive FunctionProvider through IAdvanceFunctionProvider, and each test first calls
 * Initialize with a rules file and a device identity (protocol, vendor, model, revision), then
 * lists function items or loads one. Some tests read the FunctionsConfig.config file from the
 * working directory, while others write RulesFile to disk, so Write must run before Initialize
 * reads the path. The checks cover the listed items' fields and order, how entries are matched to
 * a device, and which exceptions Initialize and listing throw.
 */
using System;
using System.IO;
using System.Linq;
using SampleFunction;
using Welbetor.IA.AdvanceFunction.Interfaces.BL;
using Welbetor.IA.FunctionProvider;
using Xunit;

namespace FunctionProviderTests
{
    public class FunctionProviderTests
    {
        /// <summary>
        /// Only its identity matters: a test checks that the loaded function keeps this exact
        /// instance.
        /// </summary>
        private class HostAdaptor : IAdvanceFunctionAdaptor
        {
        }

        // Function 1: revision list with spaces; 2: no revision; 3: Generic protocol with a
        // Generic/Generic entry, V2/M2 unsupported; 4: V2/M2 supported on HART.
        private const string RulesFile = """
            <configuration>
              <configSections>
                <section name="FunctionsConfiguration" type="Welbetor.IA.FunctionProvider.Config.FunctionsConfigDetails, Welbetor.IA.FunctionProvider" />
              </configSections>
              <FunctionsConfiguration>
                <FunctionsConfig>
                  <add functionId="1" name="F1" label="F1" description="F1" isOnline="true" isHidden="false" isCommandFunction="true">
                    <AssemblyInfo assembly="F.dll" className="F" />
                    <DeviceTypesConfiguration>
                      <add protocol="HART"><SupportedTypes><add vendorID="V1" modelID="M1" revision="1, 2 ,3" /></SupportedTypes></add>
                    </DeviceTypesConfiguration>
                  </add>
                  <add functionId="2" name="F2" label="F2" description="F2" isOnline="true" isHidden="false" isCommandFunction="true">
                    <AssemblyInfo assembly="F.dll" className="F" />
                    <DeviceTypesConfiguration>
                      <add protocol="HART"><SupportedTypes><add vendorID="V1" modelID="M1" /></SupportedTypes></add>
                    </DeviceTypesConfiguration>
                  </add>
                  <add functionId="3" name="F3" label="F3" description="F3" isOnline="true" isHidden="false" isCommandFunction="true">
                    <AssemblyInfo assembly="F.dll" className="F" />
                    <DeviceTypesConfiguration>
                      <add protocol="Generic">
                        <SupportedTypes><add vendorID="Generic" modelID="Generic" /></SupportedTypes>
                        <UnsupportedTypes><add vendorID="V2" modelID="M2" /></UnsupportedTypes>
                      </add>
                    </DeviceTypesConfiguration>
                  </add>
                  <add functionId="4" name="F4" label="F4" description="F4" isOnline="true" isHidden="false" isCommandFunction="true">
                    <AssemblyInfo assembly="F.dll" className="F" />
                    <DeviceTypesConfiguration>
                      <add protocol="HART"><SupportedTypes><add vendorID="V2" modelID="M2" /></SupportedTypes></add>
                    </DeviceTypesConfiguration>
                  </add>
                </FunctionsConfig>
              </FunctionsConfiguration>
            </configuration>
            """;

        /// <summary>
        /// Returns the provider only if Initialize succeeds, so an exception thrown there reaches
        /// the Assert.Throws lambdas directly.
        /// </summary>
        private static IAdvanceFunctionProvider Initialize(string path, string protocol, string vendorId, string modelId, string revision)
        {
            IAdvanceFunctionProvider provider = new FunctionProvider();
            provider.Initialize(path, protocol, vendorId, modelId, revision);
            return provider;
        }

        /// <summary>
        /// Overwrites the file in the current directory and returns its name, so the path can be
        /// passed inline; several cases rewrite the same Rules.config with identical text.
        /// </summary>
        private static string Write(string name, string text)
        {
            File.WriteAllText(name, text);
            return name;
        }

        [Fact]
        public void ListsTheShippedFunctionsOfADevice()
        {
            var provider = Initialize("FunctionsConfig.config", "HART", "0x0026", "0x0001", "1");

            Assert.Equal(new[]
            {
                "CommandFunction 101 Master reset (Restarts the device) enabled True hidden False",
                "CommandFunction 102 Self test (Runs the device's self test) enabled True hidden True",
                "UiFunction 201 Parameter compare (Compares the stored parameters with another set) enabled False hidden False",
            }, provider.GetAdvanceFunctionInfos(true).FunctionItems.Select(f =>
                $"{f.GetType().Name} {f.FunctionId} {f.Label} ({f.Descriptor}) enabled {f.Enabled} hidden {f.Hidden}"));
            // Offline the enabled flags are False, False, True against True, True, False online,
            // so the result depends on the isOnline argument and not only on the file.
            Assert.Equal(new[] { false, false, true }, provider.GetAdvanceFunctionInfos(false).FunctionItems.Select(f => f.Enabled));
        }

        [Fact]
        public void LoadsTheConfiguredFunctionInitializedWithTheAdaptor()
        {
            var provider = Initialize("FunctionsConfig.config", "HART", "0x0026", "0x0001", "1");
            var adaptor = new HostAdaptor();

            // IsType fails on a null result and returns the cast object; the id is passed as the
            // string "201" for the item listed with FunctionId 201.
            var function = Assert.IsType<DeviceFunction>(provider.GetAdvanceFunction(adaptor, "201"));
            Assert.Same(adaptor, function.Adaptor);
            // An id with no configured function yields null rather than an exception.
            Assert.Null(provider.GetAdvanceFunction(adaptor, "999"));
        }

        /// <summary>
        /// Traced on RulesFile for revision 4: function 1's list "1, 2 ,3" lacks 4, function 2 has
        /// no revision and matches any, and function 3's Generic entry matches every protocol,
        /// giving "2,3".
        /// </summary>
        [Theory]
        [InlineData("HART", "V1", "M1", "2", "1,2,3")]    // revision in a list with spaces
        [InlineData("HART", "V1", "M1", "4", "2,3")]      // revision not listed; no revision matches all
        [InlineData("PROFIBUS", "V1", "M1", "2", "3")]    // other protocol: only the Generic entry
        [InlineData("HART", "V2", "M2", "1", "4")]        // unsupported though Generic/Generic supports it
        public void MatchesFunctionsByProtocolDeviceAndRevision(string protocol, string vendorId, string modelId, string revision, string functionIds)
        {
            var provider = Initialize(Write("Rules.config", RulesFile), protocol, vendorId, modelId, revision);

            // Ids are joined in the order the provider returns them, which these cases expect to
            // be the file's order.
            Assert.Equal(functionIds, string.Join(",", provider.GetAdvanceFunctionInfos(true).FunctionItems.Select(f => f.FunctionId)));
        }

        [Fact]
        public void InitializeRejectsAMissingFileAFileWithoutTheSectionAndAnUnmatchedDevice()
        {
            // A path that does not exist fails with FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Initialize("Missing.config", "HART", "V1", "M1", "1"));
            // A readable file lacking the FunctionsConfiguration section fails with
            // FormatException.
            Assert.Throws<FormatException>(() => Initialize(Write("NoSection.config", "<configuration />"), "HART", "V1", "M1", "1"));
            // Here functions 1, 2 and 4 are HART only and function 3 lists V2/M2 as unsupported,
            // so nothing matches and Initialize itself throws instead of returning an empty list.
            var e = Assert.Throws<FormatException>(() => Initialize(Write("Rules.config", RulesFile), "PROFIBUS", "V2", "M2", "1"));
            Assert.StartsWith("No configuration found", e.Message);
        }

        [Fact]
        public void ListingBeforeInitializeThrows()
        {
            // Listing on a provider that was never initialized throws InvalidOperationException
            // rather than returning no items.
            Assert.Throws<InvalidOperationException>(() => new FunctionProvider().GetAdvanceFunctionInfos(true));
        }
    }
}
