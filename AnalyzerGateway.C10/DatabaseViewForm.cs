/*
 * Read-only window over stored data with two tabs: analysis results, where the selected row shows
 * its raw data and analyte items, and orders. Each tab keeps its own 1-based page number. The Back
 * and Forward buttons change it by one and reload, and the loader clamps it against the current
 * total count before it fetches one page. Loading starts on the form's Load event, and every
 * repository call is awaited in an async void handler that reports failures in a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Core.Data;
using AnalyzerGateway.C10.Data;
using AnalysisResultDto = EasyAnalyzerGateway.Core.Data.AnalysisResultDto;
using AnalysisResultItemDto = EasyAnalyzerGateway.Core.Data.AnalysisResultItemDto;

namespace AnalyzerGateway.C10
{
    /// <summary>
    /// Просмотр БД: результаты (с элементами выбранного) и заказы, постранично
    /// </summary>
    public class DatabaseViewForm : Form
    {
        /// <summary>
        /// Rows per page on both tabs; also the divisor in PageWithin.
        /// </summary>
        private const int PageSize = 20;

        private readonly IAnalysisResultRepository _resultRepository;
        private readonly IOrderRepository _orderRepository;
        private readonly DataGridView _gridResults = Grid();
        private readonly DataGridView _gridItems = Grid();
        private readonly DataGridView _gridOrders = Grid();
        private readonly TextBox _txtRawData = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Bottom, Height = 80 };
        private readonly Label _lblResultsPage = new Label { AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        private readonly Label _lblOrdersPage = new Label { AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        /// <summary>
        /// Holds the DTOs of the current page in grid order. The grid shows a projection without
        /// RawData, so ShowSelectedResult looks up the row here by index.
        /// </summary>
        private List<AnalysisResultDto> _results = new List<AnalysisResultDto>();
        private int _resultsPage = 1;
        private int _ordersPage = 1;

        /// <summary>
        /// config may be null; only its EquipmentId is used, in the title.
        /// </summary>
        public DatabaseViewForm(IAnalysisResultRepository resultRepository, IOrderRepository orderRepository, C10Configuration config)
        {
            _resultRepository = resultRepository ?? throw new ArgumentNullException(nameof(resultRepository));
            _orderRepository = orderRepository ?? throw new ArgumentNullException(nameof(orderRepository));

            Text = $"Просмотр БД - {config?.EquipmentId}";
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            _gridItems.Dock = DockStyle.Bottom;
            _gridItems.Height = 150;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            // The paging lambdas add the step before reloading, and PageWithin corrects a page
            // below 1 or past the end: Back on page 1 gives 0, which then loads page 1.
            tabs.TabPages.Add(Page("Результаты", _lblResultsPage, step => { _resultsPage += step; LoadResults(); }, _gridResults, _gridItems, _txtRawData));
            tabs.TabPages.Add(Page("Заказы", _lblOrdersPage, step => { _ordersPage += step; LoadOrders(); }, _gridOrders));
            Controls.Add(tabs);

            // Each selection change reloads the selected result's items from the repository.
            _gridResults.SelectionChanged += (s, e) => ShowSelectedResult();
            // Both loads start on Load without awaiting each other, so the two tabs fill
            // independently.
            Load += (s, e) => { LoadResults(); LoadOrders(); };
        }

        private static DataGridView Grid() => new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        /// <summary>
        /// Вкладка: панель страниц сверху, таблица и нижние элементы
        /// </summary>
        private static TabPage Page(string title, Label lblPage, Action<int> turn, Control fill, params Control[] bottom)
        {
            var page = new TabPage(title);
            // Controls are added fill first, then bottom, then the bar. Docking lays out the
            // last-added control first, so the bar and the bottom controls take their edges and
            // the fill control gets the space left over.
            page.Controls.Add(fill);
            page.Controls.AddRange(bottom);
            var btnPrevious = new Button { Text = "< Назад" };
            var btnNext = new Button { Text = "Вперёд >" };
            btnPrevious.Click += (s, e) => turn(-1);
            btnNext.Click += (s, e) => turn(1);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            bar.Controls.AddRange(new Control[] { btnPrevious, lblPage, btnNext });
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Номер страницы в пределах 1..pages
        /// </summary>
        private static int PageWithin(int page, int total, out int pages)
        {
            // Ceiling division with at least one page: a total of 45 gives (45 + 19) / 20 = 3
            // pages, and a total of 0 gives 1; a requested page 5 then becomes 3, and page 0
            // becomes 1.
            pages = Math.Max(1, (total + PageSize - 1) / PageSize);
            return Math.Min(Math.Max(1, page), pages);
        }

        private async void LoadResults()
        {
            try
            {
                // The count is read before the page so that the page number is clamped against
                // current data; the clamped value is written back, so the next step starts from a
                // valid page.
                _resultsPage = PageWithin(_resultsPage, await _resultRepository.GetTotalCountAsync(), out int pages);
                _results = await _resultRepository.GetAnalysisResultsAsync(_resultsPage, PageSize);
                _gridResults.DataSource = _results.Select(r => new
                {
                    r.Id,
                    Образец = r.SpecimenId,
                    Оборудование = r.EquipmentId,
                    Тип = r.SampleType,
                    Получен = r.ReceivedDateTime,
                    Отправлен = r.SentDateTime
                }).ToList();
                _lblResultsPage.Text = $"Страница {_resultsPage} из {pages}";
                // Refreshes the detail area explicitly, since the previous selection's items no
                // longer match the new page.
                ShowSelectedResult();
            }
            catch (Exception ex)
            {
                if (!IsDisposed) // форма могла закрыться, пока шёл запрос
                    MessageBox.Show(this, "Ошибка загрузки результатов: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void ShowSelectedResult()
        {
            try
            {
                // ElementAtOrDefault gives null when the row index is outside _results, which
                // clears both the raw text and the item grid.
                var result = _gridResults.CurrentRow == null ? null : _results.ElementAtOrDefault(_gridResults.CurrentRow.Index);
                _txtRawData.Text = (result?.RawData ?? "").Replace("\r", Environment.NewLine); // сегменты HL7 - по строкам
                var items = result == null ? new List<AnalysisResultItemDto>() : await _resultRepository.GetAnalysisResultItemsAsync(result.Id);
                _gridItems.DataSource = items.Select(i => new { Код = i.AnalyteCode, Значение = i.AnalyteValue, Номер = i.SequenceNumber }).ToList();
            }
            catch (Exception ex)
            {
                if (!IsDisposed) // форма могла закрыться, пока шёл запрос
                    MessageBox.Show(this, "Ошибка загрузки элементов результата: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void LoadOrders()
        {
            try
            {
                _ordersPage = PageWithin(_ordersPage, await _orderRepository.GetTotalOrdersCountAsync(), out int pages);
                var orders = await _orderRepository.GetAllOrdersAsync(_ordersPage, PageSize);
                // A null test list shows as an empty cell.
                _gridOrders.DataSource = orders.Select(o => new
                {
                    o.UritId,
                    o.Uuid,
                    Животное = o.NameOfAnimal,
                    Владелец = o.NameOfOwner,
                    Статус = o.Status,
                    Тесты = string.Join(", ", o.ResearchRequest ?? new List<string>())
                }).ToList();
                _lblOrdersPage.Text = $"Страница {_ordersPage} из {pages}";
            }
            catch (Exception ex)
            {
                if (!IsDisposed) // форма могла закрыться, пока шёл запрос
                    MessageBox.Show(this, "Ошибка загрузки заказов: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
