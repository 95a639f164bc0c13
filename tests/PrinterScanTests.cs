/*
 * Drives the form as a user would and calls the SNMP client and the probe directly. Each test's
 * constructor first checks the machine's chosen IPv4 address, because the scanned network follows
 * from it. The scan test presses the button and pumps messages until the button shows its idle
 * text again. It then checks the sorted rows and the status, and presses twice more to check
 * stopping. The other tests check decoded SNMP values and how cancellation surfaces.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Bridevel.NetworkPrinterScanner.Tests
{
    // These tests send packets, so they run only as the scanning computer of stubs/lan.sh, under Xvfb.
    public class PrinterScanTests
    {
        public PrinterScanTests()
        {
            Assert.True(IPAddress.Parse("192.168.77.10").Equals(NetworkHelper.FindBestIPv4()),
                "Run the tests inside the stand-in network, as the README's test command does.");
        }

        [Fact]
        public void ScanListsEachStandInPrinterAndStops()
        {
            // The test thread plays the window's thread, so awaits in the form come back to it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (MainForm form = new MainForm())
            {
                form.Show();
                Button scan = form.Controls.OfType<Button>().Single();
                ListView list = form.Controls.OfType<ListView>().Single();
                Label status = form.Controls.OfType<Label>().Single();

                scan.PerformClick();
                WaitForScan(scan);
                // Rows arrive in the order printers answer, so they are sorted by the IP column
                // and joined with "|" before comparison.
                string[] rows = list.Items.Cast<ListViewItem>()
                    .OrderBy(item => item.SubItems[2].Text)
                    .Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)))
                    .ToArray();
                Assert.Equal(new[]
                {
                    "HP|HP LaserJet Pro M404dn|192.168.77.21|PHBQB12345",
                    // .22 holds the 110-character model cut, XEROX found before FUJI, and a serial
                    // over 80 characters that moves on to the second serial OID.
                    "XEROX|FUJI XEROX DocuPrint P375 dw; Net 16.41 2019, ESS 201912111500, IOT 06.03.00, ADF 7.16.0, Fax 1.1.14, Boot 201|192.168.77.22|KNC254110",
                    "UNKNOWN|네트워크 프린터|192.168.77.23|",
                }, rows);
                Assert.Equal("검색 완료: 프린터 3대", status.Text);

                // A second press while the new scan runs stops it.
                scan.PerformClick();
                // The handler runs synchronously up to its first await, so the button already
                // shows the stop text when PerformClick returns.
                Assert.Equal("중지", scan.Text);
                scan.PerformClick();
                WaitForScan(scan);
                // Only the start of the status is checked, since the number of printers that
                // answered before the stop varies.
                Assert.StartsWith("검색 중지", status.Text);
            }
        }

        [Fact]
        public async Task SnmpClientDecodesCounterAndOidValues()
        {
            Assert.Equal("40000", await SnmpClient.GetStringAsync("192.168.77.21", "1.3.6.1.2.1.25.3.2.1.6.1", 1000, CancellationToken.None));
            Assert.Equal("1.3.6.1.4.1.11.2.3.9.1", await SnmpClient.GetStringAsync("192.168.77.21", "1.3.6.1.2.1.1.2.0", 1000, CancellationToken.None));
        }

        [Fact]
        public async Task CancelledTokenStopsTheProbe()
        {
            CancellationToken cancelled = new CancellationToken(true);
            // With a cancelled token the client returns null, while the probe lets
            // OperationCanceledException through, which is what the form's catch handles.
            Assert.Null(await SnmpClient.GetStringAsync("192.168.77.21", "1.3.6.1.2.1.43.5.1.1.17.1", 1000, cancelled));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PrinterProbe.TryProbeAsync("192.168.77.21", cancelled));
        }

        private static void WaitForScan(Button scan)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (scan.Text != "검색" && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                // The awaits resume through messages posted to this thread, so without pumping
                // them here the scan would never finish.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Fails if the scan has not ended within 30 seconds.
            Assert.Equal("검색", scan.Text);
        }
    }
}
