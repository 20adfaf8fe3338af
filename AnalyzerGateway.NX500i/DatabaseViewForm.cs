/*
 * Shows the database in two tabs: analysis results with the indicators of the selected result, and
 * orders, each paged 20 rows at a time. LoadPageAsync works on whichever tab is selected. It
 * counts that tab's records, moves the tab's remembered page by the given step and clamps it, then
 * binds projected rows to the grid. For the orders tab it also adds queue statistics to the label.
 * The Back, Forward and Refresh buttons, changing tabs and loading the form all go through
 * LoadPageAsync, and results loading ends by refreshing the indicator grid through LoadItemsAsync.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Core.Data;
using AnalyzerGateway.NX500i.Data;
using AnalyzerGateway.NX500i.Services;
using EasyAnalyzerGateway.Core.Logging;

namespace AnalyzerGateway.NX500i
{
    /// <summary>
    /// Просмотр БД: результаты с показателями и задания, постранично
    /// </summary>
    public class DatabaseViewForm : Form
    {
        private const int PageSize = 20;

        private readonly IAnalysisResultRepository _resultRepository;
        private readonly IOrderRepository _orderRepository;
        /// <summary>
        /// May be null; the orders tab then shows no queue statistics.
        /// </summary>
        private readonly OrderQueueManager _orderQueue;
        /// <summary>
        /// May be null; errors are then only shown in the page label.
        /// </summary>
        private readonly ErrorLogger _errorLogger;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly DataGridView _gridResults = CreateGrid("results");
        private readonly DataGridView _gridItems = CreateGrid("items");
        private readonly DataGridView _gridOrders = CreateGrid("orders");
        private readonly Label _lblPage = new Label { AutoSize = true, Margin = new Padding(10, 8, 0, 0) };
        /// <summary>
        /// Remembered page for each tab, indexed by _tabs.SelectedIndex: 0 is results and 1 is
        /// orders.
        /// </summary>
        private readonly int[] _pages = { 1, 1 };

        public DatabaseViewForm(IAnalysisResultRepository resultRepository, IOrderRepository orderRepository,
            Nx500iConfiguration config, OrderQueueManager orderQueue, ErrorLogger errorLogger)
        {
            _resultRepository = resultRepository ?? throw new ArgumentNullException(nameof(resultRepository));
            _orderRepository = orderRepository ?? throw new ArgumentNullException(nameof(orderRepository));
            _orderQueue = orderQueue;
            _errorLogger = errorLogger;

            Text = $"Просмотр БД — {config?.EquipmentId}";
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            split.Panel1.Controls.Add(_gridResults);
            split.Panel2.Controls.Add(_gridItems);
            _tabs.TabPages.Add("Результаты");
            _tabs.TabPages[0].Controls.Add(split);
            _tabs.TabPages.Add("Задания");
            _tabs.TabPages[1].Controls.Add(_gridOrders);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
            buttons.Controls.Add(CreateButton("< Назад", -1));
            buttons.Controls.Add(CreateButton("Вперёд >", 1));
            buttons.Controls.Add(CreateButton("Обновить", 0));
            buttons.Controls.Add(_lblPage);
            Controls.Add(_tabs);
            Controls.Add(buttons);

            // Switching tabs reloads that tab's remembered page with step 0, so the data and the
            // label match the visible tab.
            _tabs.SelectedIndexChanged += async (s, e) => await LoadPageAsync(0);
            _gridResults.SelectionChanged += async (s, e) => await LoadItemsAsync();
            Load += async (s, e) => await LoadPageAsync(0);
        }

        private static DataGridView CreateGrid(string name)
        {
            return new DataGridView
            {
                Name = name,
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
        }

        private Button CreateButton(string text, int step)
        {
            var button = new Button { Text = text, AutoSize = true };
            // The step is -1 for Back, +1 for Forward and 0 for Refresh, which reloads the current
            // page.
            button.Click += async (s, e) => await LoadPageAsync(step);
            return button;
        }

        /// <summary>
        /// Загружает страницу текущей вкладки, сдвинув номер страницы на step
        /// </summary>
        private async Task LoadPageAsync(int step)
        {
            var tab = _tabs.SelectedIndex;
            try
            {
                var total = tab == 0 ? await _resultRepository.GetTotalCountAsync() : await _orderRepository.GetTotalOrdersCountAsync();
                // Ceiling division with at least one page: 0 records give 1 page and 45 give (45 +
                // 19) / 20 = 3.
                var pageCount = Math.Max(1, (total + PageSize - 1) / PageSize);
                // The stored page moves by step and is kept between 1 and pageCount, so Forward on
                // page 3 of 3 stays on page 3.
                var page = _pages[tab] = Math.Max(1, Math.Min(pageCount, _pages[tab] + step));
                var info = $"Страница {page} из {pageCount}, записей: {total}";

                if (tab == 0)
                {
                    var results = await _resultRepository.GetAnalysisResultsAsync(page, PageSize);
                    // Id must stay the first projected property, because LoadItemsAsync reads the
                    // selected result's Id from cell 0.
                    _gridResults.DataSource = results.Select(r => new
                    {
                        r.Id,
                        Образец = r.SpecimenId,
                        Оборудование = r.EquipmentId,
                        Тип = r.SampleType,
                        Получено = r.ReceivedDateTime,
                        Отправлено = r.SentDateTime
                    }).ToList();
                    // The indicators are reloaded for the row that is current after binding, or
                    // cleared if there is no row.
                    await LoadItemsAsync();
                }
                else
                {
                    var orders = await _orderRepository.GetAllOrdersAsync(page, PageSize);
                    _gridOrders.DataSource = orders.Select(o => new
                    {
                        o.UritId,
                        o.Uuid,
                        Животное = o.NameOfAnimal,
                        Владелец = o.NameOfOwner,
                        Тесты = string.Join(", ", o.ResearchRequest ?? new System.Collections.Generic.List<string>()),
                        Статус = o.Status,
                        Дата = o.RequestDate
                    }).ToList();
                    if (_orderQueue != null)
                    {
                        var stats = await _orderQueue.GetStatisticsAsync();
                        info += $" (новых: {stats.New}, на анализе: {stats.Sent}, отправлено: {stats.Acked}, ошибок: {stats.Error})";
                    }
                }
                _lblPage.Text = info;
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка загрузки данных из БД: {ex.Message}", ex, "DBVErr001");
                // The grids keep their previous data; the error is logged with its code and shown
                // in place of the page info.
                _lblPage.Text = "Ошибка загрузки: " + ex.Message;
            }
        }

        private async Task LoadItemsAsync()
        {
            try
            {
                // If there is no current row, or cell 0 does not hold an int, the id is null and
                // the indicator grid is emptied.
                var id = _gridResults.CurrentRow?.Cells[0].Value as int?;
                var items = id.HasValue ? await _resultRepository.GetAnalysisResultItemsAsync(id.Value) : new System.Collections.Generic.List<EasyAnalyzerGateway.Core.Data.AnalysisResultItemDto>();
                _gridItems.DataSource = items.Select(i => new { Показатель = i.AnalyteCode, Значение = i.AnalyteValue }).ToList();
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка загрузки показателей из БД: {ex.Message}", ex, "DBVErr002");
            }
        }
    }
}
