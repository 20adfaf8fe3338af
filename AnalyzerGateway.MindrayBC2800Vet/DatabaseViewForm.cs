/*
 * Shows the stored analysis results one page at a time in an upper list and the indicators of the
 * selected result in a lower list. LoadPageAsync counts the records, clamps the current page
 * number into the valid range, fetches that page and rebuilds the upper list; each row keeps its
 * result Id in Tag. Selecting a row makes LoadItemsAsync read that Id back and fill the lower
 * list. The Prev and Next buttons change _page first and leave the range check to LoadPageAsync,
 * and the form's Load event fetches the first page.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.MindrayBC2800Vet.Configuration;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.MindrayBC2800Vet
{
    /// <summary>
    /// Просмотр сохранённых результатов анализов постранично и показателей выбранного результата.
    /// </summary>
    public class DatabaseViewForm : Form
    {
        /// <summary>
        /// Number of result rows fetched and shown per page.
        /// </summary>
        private const int PageSize = 50;

        private readonly IAnalysisResultRepository _repository;
        private readonly ListView _listResults = CreateList("№", "Проба", "Тип пробы", "Дата анализа", "Отправлен", "ACK");
        private readonly ListView _listItems = CreateList("№ п/п", "Показатель", "Значение");
        private readonly Button _btnPrev = new Button { Text = "< Назад", AutoSize = true };
        private readonly Button _btnNext = new Button { Text = "Вперёд >", AutoSize = true };
        private readonly Label _lblPage = new Label { AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        /// <summary>
        /// One-based page number; it can briefly go out of range after a button click until
        /// LoadPageAsync clamps it.
        /// </summary>
        private int _page = 1;

        public DatabaseViewForm(IAnalysisResultRepository repository, MindrayBC2800VetAdapterConfiguration config)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            Text = $"База данных результатов ({config?.EquipmentId})";
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330 };
            split.Panel1.Controls.Add(_listResults);
            split.Panel2.Controls.Add(_listItems);
            var pager = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            pager.Controls.AddRange(new Control[] { _btnPrev, _lblPage, _btnNext });
            Controls.Add(split);
            Controls.Add(pager);

            // The page is changed before loading; LoadPageAsync clamps it, so a click past the
            // last page just reloads the last page.
            _btnPrev.Click += async (s, e) => { _page--; await LoadPageAsync(); };
            _btnNext.Click += async (s, e) => { _page++; await LoadPageAsync(); };
            // SelectedIndexChanged also fires when the selection is lost (for example when the
            // list is cleared), and LoadItemsAsync ignores that case.
            _listResults.SelectedIndexChanged += async (s, e) => await LoadItemsAsync();
            // Nothing is read from the repository until the form loads.
            Load += async (s, e) => await LoadPageAsync();
        }

        private static ListView CreateList(params string[] columns)
        {
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            foreach (var column in columns)
                list.Columns.Add(column, 140);
            return list;
        }

        private async Task LoadPageAsync()
        {
            try
            {
                int total = await _repository.GetTotalCountAsync();
                // Ceiling division with at least one page: 0 records give 1 page, 100 give 2, and
                // 101 give (101 + 49) / 50 = 3.
                int pageCount = Math.Max(1, (total + PageSize - 1) / PageSize);
                // The page is clamped before fetching, so _page = 4 with 3 pages becomes 3, and
                // _page = 0 becomes 1.
                _page = Math.Min(Math.Max(1, _page), pageCount);
                var results = await _repository.GetAnalysisResultsAsync(_page, PageSize);

                _listResults.Items.Clear();
                // The lower list is cleared too, because after the reload no row is selected yet.
                _listItems.Items.Clear();
                foreach (var r in results)
                {
                    // An empty stored ACK shows "-"; otherwise the ACK text is parsed and only its
                    // status is shown.
                    var ack = string.IsNullOrEmpty(r.AckResponse) ? "-" : RemoteAdapterClient.ParseAckResponse(r.AckResponse).Status.ToString();
                    // Tag holds the result Id, which LoadItemsAsync unboxes as int to fetch the
                    // indicators.
                    _listResults.Items.Add(new ListViewItem(new[]
                    {
                        r.Id.ToString(), r.SpecimenId ?? "-", r.SampleType ?? "-", r.ReceivedDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        r.SentDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "не отправлен", ack
                    }) { Tag = r.Id });
                }

                _lblPage.Text = $"Страница {_page} из {pageCount} (всего записей: {total})";
                _btnPrev.Enabled = _page > 1;
                // The button states follow the clamped page, so on a single page both buttons are
                // disabled.
                _btnNext.Enabled = _page < pageCount;
            }
            catch (Exception ex)
            {
                // On a read failure the lists, label and buttons keep their previous state and the
                // error is shown in a message box.
                MessageBox.Show($"Ошибка чтения базы данных: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task LoadItemsAsync()
        {
            // No selected row means there is nothing to load, and the indicator list keeps its
            // current contents.
            if (_listResults.SelectedItems.Count == 0) return;
            try
            {
                var items = await _repository.GetAnalysisResultItemsAsync((int)_listResults.SelectedItems[0].Tag);
                _listItems.Items.Clear();
                foreach (var item in items)
                    _listItems.Items.Add(new ListViewItem(new[] { item.SequenceNumber?.ToString() ?? "", item.AnalyteCode, item.AnalyteValue ?? "" }));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка чтения базы данных: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
