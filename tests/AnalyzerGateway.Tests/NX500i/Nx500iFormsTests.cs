/*
 * Tests the NX500i settings dialog and database view by driving the forms on the test thread and
 * reading their controls. The settings test fills three fields, accepts the dialog, then saves,
 * reloads and validates the configuration. The database test seeds a temporary SQLite database
 * through the repositories and builds an order queue from it. It then shows the view form with a
 * UiQueue as the synchronization context, so Pump can run the form's awaited continuations on this
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.NX500i;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Core.Data;
using AnalyzerGateway.NX500i.Core.Models;
using AnalyzerGateway.NX500i.Data;
using AnalyzerGateway.NX500i.Models;
using AnalyzerGateway.NX500i.Services;
using Xunit;

namespace AnalyzerGateway.Tests.NX500i
{
    /// <summary>Settings and database dialogs (run under xvfb). Forms of other
    /// tests must not draw at the same time (libgdiplus text drawing is not thread-safe): collection "WinForms".</summary>
    [Collection("WinForms")]
    public class Nx500iFormsTests : IDisposable
    {
        /// <summary>
        /// Installed as the current synchronization context only while the database view is shown;
        /// Pump runs whatever the form posted to it.
        /// </summary>
        private readonly UiQueue _uiContext = new UiQueue();
        /// <summary>
        /// A fresh directory per test instance keeps databases of separate runs apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agw-nx500i-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // An IOException during cleanup is swallowed so that cleanup never fails a test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void SettingsAreValidatedAndSavedNextToTheProgram()
        {
            using (var form = new SettingsForm(new Nx500iConfiguration(), isInitialSetup: true))
            {
                form.Show();
                form.Controls["ServerBaseUrl"].Text = "http://127.0.0.1:8081";
                form.Controls["Nx500iListenPort"].Text = "7001";
                form.Controls["EquipmentId"].Text = "NX-TEST-1";
                ((Button)form.AcceptButton).PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Nx500iConfigurationManager.SaveConfiguration(form.GetConfiguration());
            }
            try
            {
                var saved = Nx500iConfigurationManager.LoadConfiguration();
                // ResultServerPort is not entered in the form, so 5067 checks the value carried
                // through the form, the save and the load.
                Assert.Equal(("http://127.0.0.1:8081", 7001, 5067, "NX-TEST-1"), (saved.ServerBaseUrl, saved.Nx500iListenPort, saved.ResultServerPort, saved.EquipmentId));
                Assert.True(new Nx500iConfigValidator(saved).Validate().IsValid);
            }
            finally
            {
                // Deleting in finally means a failed assertion still leaves no saved configuration
                // behind for later tests.
                Nx500iConfigurationManager.DeleteConfiguration();
            }
        }

        [Fact]
        public async Task DatabaseViewShowsResultsWithItemsAndOrders()
        {
            var db = new Nx500iDatabaseManager(Path.Combine(_dir, "nx500i.db"));
            db.InitializeDatabase();
            var orders = new OrderRepository(db);
            var results = new AnalysisResultRepository(db);
            await orders.SaveOrderAsync(new RequestPost { UritId = 5001, Uuid = "u-5001", NameOfAnimal = "Шарик", ResearchRequest = new List<string> { "GLU" } });
            var result = new AnalysisResult { SpecimenId = "5001", SampleType = "Serum" };
            result.Results["GLU"] = "5.6";
            result.Results["BUN"] = "9.2";
            await results.SaveAnalysisResultAsync(result, new SendResult { Success = true, Status = AckStatus.Accept }, "NX-TEST-1");

            // orders stored earlier come back into a new queue as its new orders
            var queue = new OrderQueueManager(orders);
            // Filling the queue from stored orders is not awaited here, so the test pumps until
            // order 5001 appears.
            Pump(() => queue.ContainsOrder(5001));
            Assert.Equal("u-5001", Assert.Single(queue.GetNewOrders()).Uuid);

            var testContext = SynchronizationContext.Current;
            using (var form = new DatabaseViewForm(results, orders, new Nx500iConfiguration(), queue, null))
            {
                // the form's awaits come back to this thread, as on the program's UI thread (Mono posts WinForms
                // continuations to the process's first UI thread, which need not be this one)
                SynchronizationContext.SetSynchronizationContext(_uiContext);
                try
                {
                    form.Show();
                    // Find with searchAll true reaches grids nested inside tab pages; [0] throws
                    // if a grid name is missing.
                    var grids = new[] { "results", "items", "orders" }.Select(name => (DataGridView)form.Controls.Find(name, true)[0]).ToArray();
                    // Expects one result row and two item rows, GLU and BUN, from the saved
                    // result.
                    Pump(() => grids[0].Rows.Count == 1 && grids[1].Rows.Count == 2);
                    Assert.Equal("5001", grids[0].Rows[0].Cells[1].Value);
                    Assert.Equal("GLU", grids[1].Rows[0].Cells[0].Value);
                    ((TabControl)form.Controls[0]).SelectedIndex = 1;
                    // The orders grid is polled only after the orders tab is selected.
                    Pump(() => grids[2].Rows.Count == 1);
                    // The uritId comes back as a long, and column 5 holds the order status from
                    // the queue.
                    Assert.Equal(5001L, grids[2].Rows[0].Cells[0].Value);
                    Assert.Equal("new", grids[2].Rows[0].Cells[5].Value);
                }
                finally
                {
                    // Restoring the context keeps later code on this thread from posting to
                    // _uiContext.
                    SynchronizationContext.SetSynchronizationContext(testContext);
                }
            }
        }

        private void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // On the 10-second limit the loop ends without throwing, and the assertions that
            // follow report the failure.
            while (!done() && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                _uiContext.Run();
            }
        }
    }
}
