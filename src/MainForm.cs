/*
 * Scans the local IPv4 /24 network for printers and lists each one it finds. One button both
 * starts and stops a scan. A start picks the best local IPv4 address and probes hosts 1 to 254
 * under one shared token, adding a row per printer that answers. A click during a scan cancels
 * that token, and the finally block resets the state so the next click starts afresh.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bridevel.NetworkPrinterScanner
{
    internal sealed class MainForm : Form
    {
        private readonly Button _scanButton = new Button { Text = "검색", Dock = DockStyle.Top };
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom };
        /// <summary>
        /// Non-null exactly while a scan runs; the click handler checks it as its running flag.
        /// </summary>
        private CancellationTokenSource _cts;

        public MainForm()
        {
            Text = "네트워크 프린터 검색";
            Width = 720;
            Height = 420;
            _list.Columns.Add("제조사", 110);
            _list.Columns.Add("모델", 300);
            _list.Columns.Add("IP", 110);
            _list.Columns.Add("시리얼", 160);
            _scanButton.Click += ScanButton_Click;
            // Added first, the list is laid out last, so it fills only what the button and status leave.
            Controls.Add(_list);
            Controls.Add(_scanButton);
            Controls.Add(_status);
        }

        private async void ScanButton_Click(object sender, EventArgs e)
        {
            // The same button stops a running scan.
            if (_cts != null)
            {
                _cts.Cancel();
                return;
            }

            IPAddress local = NetworkHelper.FindBestIPv4();
            if (local == null)
            {
                _status.Text = "네트워크를 찾을 수 없습니다.";
                return;
            }

            byte[] b = local.GetAddressBytes();
            // For an address a.b.c.d the prefix is "a.b.c.", so the scan covers a.b.c.1 through
            // a.b.c.254 and leaves out .0 and .255.
            string prefix = b[0] + "." + b[1] + "." + b[2] + ".";
            _list.Items.Clear();
            _status.Text = prefix + "0/24 검색 중...";
            _scanButton.Text = "중지";
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            try
            {
                // All 254 probes start together and share one token; on cancellation WhenAll
                // rethrows OperationCanceledException, which the catch below reports.
                await Task.WhenAll(Enumerable.Range(1, 254).Select(async i =>
                {
                    // Awaited on the window's thread, so each row is added as its printer answers.
                    PrinterInfo p = await PrinterProbe.TryProbeAsync(prefix + i, token);
                    // A null result means no printer was found at that address, so no row is
                    // added.
                    if (p == null) return;
                    _list.Items.Add(new ListViewItem(new[] { p.Manufacturer, p.Model, p.Ip, p.Serial }));
                }));
                _status.Text = "검색 완료: 프린터 " + _list.Items.Count + "대";
            }
            catch (OperationCanceledException)
            {
                _status.Text = "검색 중지: 프린터 " + _list.Items.Count + "대";
            }
            finally
            {
                _cts.Dispose();
                // Clearing the field re-arms the button, so the next click starts a new scan
                // instead of cancelling.
                _cts = null;
                _scanButton.Text = "검색";
            }
        }
    }
}
