/*
 * Checks command against the btmodule script that StandIn starts once per test, with device 0 for
 * an HC-05 and 1 for an HM-10. Each test builds command objects on the script's port and compares
 * what they return or put into a ListBox, or uses Answered to check which AT lines the script took
 * and what it replied. The nearby strings give the address=name pairs the script starts with.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OpenSerial.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Phone appears twice, so the search tests expect its address once; the expected results
        /// are the parts before each '='.
        /// </summary>
        private const string Hc05Nearby = "2:72:d2224=Phone,2:72:d2224=Phone,1a:2b:3c4d5e=Watch";
        private const string Hm10Nearby = "0017EA090909=Tag,A4C138000001=Lamp";

        [Fact]
        public void AutoBaudFindsTheModulesSpeedAndReadsAtIt()
        {
            using (var module = new StandIn("hc05 --baud 38400"))
            {
                // The read reuses the same instance because a fresh command does not find the
                // speed by itself, as the 38400 cases below show.
                var found = new command(module.Port, 0);
                Assert.True(found.AutoBaud());
                Assert.Equal("38400", found.Read_User_config()[1]);
            }
            // A module at 1200 is not found, so AutoBaud returns false.
            using (var module = new StandIn("hc05 --baud 1200"))
                Assert.False(new command(module.Port, 0).AutoBaud());
        }

        [Fact]
        public void ReadUserConfigOfAnHc05()
        {
            // The address is given with colons and read back without them, role 1 reads back as
            // the second roleBox item, and without --baud the baud reads as 9600.
            using (var module = new StandIn("hc05 --name Car --role 1 --pin 5678 --addr 98d3:31:fd1234"))
                Assert.Equal(new[] { "Car", "9600", "主机模式", "5678", "98d331fd1234" },
                    new command(module.Port, 0).Read_User_config());
            // Without AutoBaud, a new command gets no answer from a module at 38400, and every
            // field reads as "error".
            using (var module = new StandIn("hc05 --baud 38400"))
                Assert.Equal(Enumerable.Repeat("error", 5), new command(module.Port, 0).Read_User_config());
        }

        [Fact]
        public void ReadUserConfigOfAnHm10TurnsTheBaudIndexIntoTheBaud()
        {
            using (var module = new StandIn("hm10 --baud 19200 --name Tag --pin 123456 --addr A81B6AAE5221"))
            {
                // Calling AutoBaud on this instance is what lets the read reach the module at
                // 19200.
                var found = new command(module.Port, 1);
                Assert.True(found.AutoBaud());
                Assert.Equal(new[] { "Tag", "19200", "从机模式", "123456", "A81B6AAE5221" }, found.Read_User_config());
            }
            using (var module = new StandIn("hm10 --baud 38400"))
                Assert.Equal(Enumerable.Repeat("error", 5), new command(module.Port, 1).Read_User_config());
        }

        [Theory]
        [InlineData(0, "hc05", "HC-05")]
        [InlineData(1, "hm10", "HMSoft")]
        public void WriteUserConfigIsReadBackAndLeavesABlankFieldAsItWas(int device, string kind, string name)
        {
            using (var module = new StandIn(kind))
            {
                // An empty name keeps the module's own name, and role 1 reads back as the second
                // roleBox item; Take(4) leaves out the address.
                Assert.True(new command(module.Port, device, "", "115200", 1, "4321").write_User_config());
                Assert.Equal(new[] { name, "115200", "主机模式", "4321" },
                    new command(module.Port, device).Read_User_config().Take(4));
                // With every field blank and role -1, the call returns false.
                Assert.False(new command(module.Port, device, "", "", -1, "").write_User_config());
            }
        }

        [Theory]
        [InlineData(0, "hc05 --nearby " + Hc05Nearby, "1", new[] { "2:72:d2224", "1a:2b:3c4d5e" })]
        [InlineData(0, "hc05 --nearby " + Hc05Nearby, "0", new string[0])]
        [InlineData(1, "hm10 --nearby " + Hm10Nearby, "1", new[] { "0017EA090909", "A4C138000001" })]
        [InlineData(1, "hm10 --nearby " + Hm10Nearby, "0", new string[0])]
        [InlineData(1, "hm10 --baud 38400 --nearby " + Hm10Nearby, "1", new string[0])]
        public void SearchListsEachNearbyAddressOnceInMasterRoleOnly(int device, string arguments, string role, string[] found)
        {
            // Search may open message boxes, so it runs inside DismissingMessageBoxes to keep them
            // from blocking the test; role 0 and an unfound 38400 module both expect an empty
            // list.
            using (var module = new StandIn(arguments + " --role " + role))
            using (var results = new ListBox())
            {
                StandIn.DismissingMessageBoxes(() => new command(module.Port, device).Search(results));
                Assert.Equal(found, results.Items.Cast<string>());
            }
        }

        [Fact]
        public void SearchOfALinkedHc05FailsAndClosesThePort()
        {
            using (var module = new StandIn("hc05 --role 1 --nearby " + Hc05Nearby))
            using (var results = new ListBox())
            {
                // Linking first makes the following search come back empty, and reading the name
                // afterwards through the same object shows that the port can be opened again.
                new command(module.Port, 0, "1a,2b,3c4d5e").ConnectBluetooth();
                var linked = new command(module.Port, 0);
                StandIn.DismissingMessageBoxes(() => linked.Search(results));
                Assert.Empty(results.Items);
                Assert.Equal("HC-05", linked.Read_User_config()[0]);
            }
        }

        [Theory]
        [InlineData(0, "hc05 --nearby " + Hc05Nearby, "1a,2b,3c4d5e", new[] { "AT+PAIR=1a,2b,3c4d5e", "AT+LINK=1a,2b,3c4d5e" }, "OK")]
        [InlineData(1, "hm10 --nearby " + Hm10Nearby, "A4C138000001", new[] { "AT+CONA4C138000001" }, "OK+CONNA")]
        public void ConnectBluetoothLinksToTheRemoteDevice(int device, string arguments, string address, string[] sent, string answer)
        {
            using (var module = new StandIn(arguments))
            {
                new command(module.Port, device, address).ConnectBluetooth();
                // Answered waits for each sent line and checks the reply the script printed right
                // after it.
                Assert.All(sent, line => Assert.True(module.Answered(line, answer)));
            }
        }

        [Fact]
        public void ResetOfAnHm10SendsAtReset()
        {
            using (var module = new StandIn("hm10"))
            {
                new command(module.Port, 1).Reset();
                Assert.True(module.Answered("AT+RESET", "OK+RESET"));
            }
        }

        [Fact]
        public void GetBtNameAsksTheRemoteDevicesName()
        {
            using (var module = new StandIn("hc05 --nearby " + Hc05Nearby))
                Assert.Equal("Watch", new command(module.Port, 0, "1a,2b,3c4d5e").GetBtName().Trim());
        }
    }
}
