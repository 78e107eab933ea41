/*
 * A WinForms pager bar over zero-based pages 0..MaxPage, with a spinner for typing a page, four
 * jump buttons, and a filter box that has an optional history drop-down and a choice of filter
 * modes. Every page move goes through the CurrentPage setter, which first lets OnPageValueChanging
 * cancel the move, then syncs the spinner and the buttons and raises OnPageValueChanged. The
 * button handlers then raise their own events. Typed or stepped spinner input is first stored in
 * textValue and applied only when the spinner's ValueChanged fires. History is only stored if
 * IsUseHistory is set before History is assigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lanlara.Xml.Properties;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml
{
	/// <summary>
	/// Панель навигации по страницам узлов. Перематывает страницы 
	/// с узлами в выборке (Страница х из у)
	/// </summary>
	public class NodePageNavigator : UserControl
	{
		/// <summary>
		/// The spinner's inner edit box. It is taken in the constructor and written directly so the
		/// shown text can be reset without going through Value.
		/// </summary>
		private readonly TextBox textBox;
		private IContainer components;        
		private NTooltip tooltip;
		private NDecorator nDecorator1;
		private NumericUpDownEx currentPageNumericUpDown;
		private Label label1;
		private Label maxPagesLabel;
		private NButton gotoLastButton;
		private NButton gotoNextButton;
		private NButton gotoPrevButton;
		private NButton gotoFirstButton;
		private TextBoxWithPrompt filterTextBox;
		private NButton applyFilterButton;
		private NOptionButton historyButton;
		private NOptionButton filterByOptionButton;

		/// <summary>
		/// Zero-based index of the last page. With 3 pages it is 2, and the valid pages are 0..2.
		/// </summary>
		private int maxPage;
		private int currentPage;
		/// <summary>
		/// Page text requested by Enter or the spinner arrows and waiting to be applied.
		/// ValueChanged applies it only if it differs from prevTextValue.
		/// </summary>
		private string textValue;
		/// <summary>
		/// Text of the last accepted page. ValueChanged puts it back in the box when no new request
		/// is pending.
		/// </summary>
		private string prevTextValue;

		/// <summary>
		/// Вызывается при перемотке на следующую страницу
		/// </summary>
		/// <param name="currPage">Текущая страница</param>
		public delegate void NextButtonClickedHandler(int currPage);
		/// <summary>
		/// Raised after the page is set, with the page actually kept. That is still the old page if
		/// OnPageValueChanging cancelled the move.
		/// </summary>
		public event NextButtonClickedHandler OnNextButtonClicked;
        
		/// <summary>
		/// Вызывается при перемотке на предыдущую страницу
		/// </summary>
		/// <param name="currPage">Текущая страница</param>
		public delegate void PrevButtonClickedHandler(int currPage);
		public event PrevButtonClickedHandler OnPrevButtonClicked;

		/// <summary>
		/// Вызывается при перемотке на первую страницу
		/// </summary>
		/// <param name="currPage">Текущая страница</param>
		public delegate void FirstButtonClickedHandler(int currPage);
		public event FirstButtonClickedHandler OnFirstButtonClicked;

		/// <summary>
		/// Вызывается при перемотке на последнюю страницу
		/// </summary>
		/// <param name="currPage">Текущая страница</param>
		public delegate void LastButtonClickedHandler(int currPage);
		public event LastButtonClickedHandler OnLastButtonClicked;

        /// <summary>
        /// Вызывается когда текущая страница изменилась
        /// (т.к. предыдущий обработчик не должен вызываться для
        /// тех случаев, когда значение страницы было установлено вручную
        /// через свойство <see cref="CurrentPage" />,
        /// а в данном обработчике пользователь должен установить
        /// обработку изменений страниц)
        /// </summary>
        /// <param name="currPage">Текущая страница</param>
        public delegate void PageValueChangedHandler(int currPage);
	    public event PageValueChangedHandler OnPageValueChanged;

        /// <summary>
        /// Событие инициируется в момент присвоения нового значения
        /// для текущей страницы. Может передать отмену установки значения.
        /// </summary>
        /// <param name="currPage">Текущая страница</param>
	    /// <param name="e">Аргументы события</param>
        public delegate void PageValueChangingHandler(int currPage, PageValueChangingArgs e);
	    /// <summary>
	    /// Handlers receive the spinner's current Value, not the requested page. On the button path
	    /// that is still the old page.
	    /// </summary>
	    public event PageValueChangingHandler OnPageValueChanging;

		/// <summary>
		/// Событие, вызывается при нажатии на кнопку фильтрации
		/// </summary>
		/// <param name="filterValue">Значение фильтра</param>
		public delegate void ApplyFilterButtonClickedHandler(string filterValue);
		/// <summary>
		/// Raised on every apply, including when the filter text is empty.
		/// </summary>
		public event ApplyFilterButtonClickedHandler OnApplyFilterButtonClicked;

		/// <summary>
		/// Флаг необходимости обработки события изменения страницы.
		/// </summary>
		private bool needProcessEvent = true;
		/// <summary>
		/// Entries shown in the history drop-down. It is only replaced through the History setter,
		/// and only while IsUseHistory is true.
		/// </summary>
		private UniqueList<string> history = new UniqueList<string>();
		/// <summary>
		/// Filter modes. Entry 0 always exists and is set by PromptAddition. The command at the
		/// same position in filterByOptionButton is expected to match each entry, because selection
		/// maps command position to list index.
		/// </summary>
		private readonly List<string> filterBy = new List<string> { "" };
		/// <summary>
		/// Index into filterBy of the current mode. The filter box prompt and tooltip show that
		/// entry.
		/// </summary>
		private int filterByIndex;

		/// <summary>
		/// Аргументы события, вызывающегося при попытке установки значения
		/// для текущей страницы. См. <see cref="NodePageNavigator.OnPageValueChanging" />
		/// </summary>
		public class PageValueChangingArgs : CancellableHandlerArgs
		{
			/// <summary>
			/// Adds nothing to its base. The CurrentPage setter reads the inherited Cancel after
			/// raising OnPageValueChanging.
			/// </summary>
			public PageValueChangingArgs()
			{ }
		}

		/// <summary>
		///  Конструктор класса NodePageNavigator.
		/// </summary>
		public NodePageNavigator()
		{
			InitializeComponent();

			// Runs the MaxPage setter, which sets the spinner maximum to 0, reads the current page
			// back and disables all jump buttons.
			MaxPage = 0;
			filterTextBox.Text = "";
			AllowFind = true;
			CustomCopyPasteKeyHandle = false;
			prevTextValue = currentPageNumericUpDown.Value.ToString();

			// Must stay before the History assignment. With IsUseHistory false, that assignment
			// keeps the empty list, hides the history button and moves the apply button next to
			// the filter box.
			IsUseHistory = false;
			History = new UniqueList<string>();

			// Casts the spinner's second child control to TextBox. This relies on the inner edit
			// box being at index 1.
			textBox = (TextBox)currentPageNumericUpDown.Controls[1];
			currentPageNumericUpDown.MouseUp += textBox_MouseUp;
			currentPageNumericUpDown.KeyDown += currentPageNumericUpDown_KeyDown;
			currentPageNumericUpDown.UpButtonPressed += currentPageNumericUpDown_UpButtonPressed;
			currentPageNumericUpDown.DownButtonPressed += currentPageNumericUpDown_DownButtonPressed;
			historyButton.CommandClick += historyButton_CommandClick;

			filterByOptionButton.CommandClick += filterByOptionButton_CommandClick;
		}

		/// <summary>
		///  Обновление неактивных элементов панели.
		/// </summary>
		private void UpdateButtonsStatus()
		{
			// Next and Last are enabled only below the last page, and First and Prev only above
			// page 0. The spinner is usable only when there is more than one page.
			gotoNextButton.Enabled = (currentPage < maxPage);
			gotoLastButton.Enabled = (currentPage < maxPage);
			gotoFirstButton.Enabled = (currentPage > 0);
			gotoPrevButton.Enabled = (currentPage > 0);
			currentPageNumericUpDown.Enabled = (maxPage > 0);
		}

		/// <summary>
		///  Устанавливает максимальное количество страниц.
		/// </summary>
		/// <param name="countOf">Количество записей.</param>
		/// <param name="pageSize">Размер страницы.</param>
		public void SetMaxPage(int countOf, int pageSize)
		{
			// Ceiling division minus one gives the last zero-based page. Example: 25 records with
			// page size 10 gives 2 + 1 - 1 = 2, so pages 0..2. Zero records gives -1, which is
			// raised to 0. pageSize must be non-zero or the division throws DivideByZeroException.
			int lastPage = (countOf / pageSize) + ((countOf % pageSize) > 0 ? 1 : 0) - 1;
			MaxPage = (lastPage >= 0) ? lastPage : 0;
		}

		/// <summary>
		/// Заполнение истории поиска
		/// </summary>
		private void FillHistory()
		{
			// Rebuilds the drop-down from scratch, one command per history entry in enumeration
			// order.
			historyButton.Commands.Clear();
			if (history != null)
				foreach (string entry in history)
				{
					var cmd = new NCommand { Properties = { Text = entry } };
					historyButton.Commands.Add(cmd);
				}
		}

		/// <summary>
		/// Установить начальный фильтр (первоначальный)
		/// </summary>
		public void ClearFilterBy()
		{
			// Keeps entry 0. The index is reset only when something was removed. The commands
			// of filterByOptionButton after the first are removed with them.
			if (filterBy.Count > 1)
			{
				filterBy.RemoveRange(1, filterBy.Count - 1);
				filterByIndex = 0;
			}
			while (filterByOptionButton.Commands.Count > 1)
				filterByOptionButton.Commands.RemoveAt(filterByOptionButton.Commands.Count - 1);
		}

		/// <summary>
		/// Добавить фильтр для поиска
		/// </summary>
		/// <param name="prompt"></param>
		public void AddToFilterBy(string prompt)
		{
			// Appends the mode and moves the index up by one. The prompt becomes the localized
			// "FilterBy" text followed by the quoted mode, and a matching command is appended to
			// the mode button.
			filterBy.Add(prompt);
			filterByIndex++;
			filterByOptionButton.Visible = true;
			prompt = String.Format("{0} '{1}'", Messages.Get("FilterBy"), prompt);
			filterTextBox.Prompt = prompt;
			var nCommand = new NCommand { Properties = { Text = prompt } };
			filterByOptionButton.Commands.Add(nCommand);
		}

		#region обработчики событий

		/// <summary>
		///  Загрузка компонента. Установка текста на кнопках.
		/// </summary>
		private void NodePageNavigator_Load(object sender, EventArgs e)
		{
			// Localized texts are fetched only at run time, so the designer never calls Messages.
			if(LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				label1.Text = Messages.Get("NodePage");
				filterTextBox.Prompt = String.Format("{0} '{1}'", Messages.Get("FilterBy"), filterBy[filterByIndex]);
			}
		}

		/// <summary>
		///  Переход к первой странице.
		/// </summary>
		private void gotoFirstButton_Click(object sender, EventArgs e)
		{
			// Goes through the setter, so the change can be cancelled. The button states are
			// refreshed afterwards either way.
			CurrentPage = 0;
			UpdateButtonsStatus();
			if (OnFirstButtonClicked != null)
				OnFirstButtonClicked(currentPage);
		}

		/// <summary>
		///  Переход к предыдущей странице.
		/// </summary>
		private void gotoPrevButton_Click(object sender, EventArgs e)
		{
			// The Prev button is disabled on page 0, so this runs only from page 1 or higher.
			CurrentPage -= 1;
			UpdateButtonsStatus();
			if (OnPrevButtonClicked != null)
				OnPrevButtonClicked(currentPage);
		}

		/// <summary>
		///  Переход к следующей странице.
		/// </summary>
		private void gotoNextButton_Click(object sender, EventArgs e)
		{
			CurrentPage += 1;
			UpdateButtonsStatus();
			if (OnNextButtonClicked != null)
				OnNextButtonClicked(currentPage);
		}

		/// <summary>
		///  Переход к последней странице.
		/// </summary>
		private void gotoLastButton_Click(object sender, EventArgs e)
		{
			// Jumps to maxPage, the zero-based last page.
			CurrentPage = maxPage;
			UpdateButtonsStatus();
			if (OnLastButtonClicked != null)
				OnLastButtonClicked(currentPage);
		}

		/// <summary>
		///  Событие значения элемента управления.
		/// </summary>
		private void currentPageNumericUpDown_ValueChanged(object sender, EventArgs e)
		{
			// Applies a pending request from Enter or the arrows. The nested ValueChanged raised
			// by the setter's own Value assignment reaches CurrentPage while needProcessEvent is
			// false, so it has no effect.
			if (!String.IsNullOrEmpty(textValue) && textValue != prevTextValue)
			{
				CurrentPage = Convert.ToInt32(textValue);
				UpdateButtonsStatus();
				prevTextValue = textValue;
				return;
			}
			// No new request is pending, so the last accepted text is shown again. The handler is
			// detached while the text is rewritten so it does not run again for that rewrite.
			currentPageNumericUpDown.ValueChanged -= currentPageNumericUpDown_ValueChanged;
			textBox.Text = prevTextValue;
			currentPageNumericUpDown.ValueChanged += currentPageNumericUpDown_ValueChanged;
		}

		/// <summary>
		/// Событие наведения курсора мыши на объект.
		/// Отображает подсказку к кнопке "первая страница"
		/// </summary>
		private void gotoFirstButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("GotoFirstButtonNodePage");
			tooltip.SetTooltip(gotoFirstButton);
		}

		/// <summary>
		/// Событие наведения курсора мыши на объект.
		/// Отображает подсказку к кнопке "назад"
		/// </summary>
		private void gotoPrevButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("GotoPrevButtonNodePage");
			tooltip.SetTooltip(gotoPrevButton);
		}

		/// <summary>
		/// Событие наведения курсора мыши на объект.
		/// Отображает подсказку к кнопке "вперед"
		/// </summary>
		private void gotoNextButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("GotoNextButtonNodePage");
			tooltip.SetTooltip(gotoNextButton);
		}

		/// <summary>
		/// Событие наведения курсора мыши на объект.
		/// Отображает подсказку к кнопке "последняя страница"
		/// </summary>
		private void gotoLastButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("GotoLastButtonNodePage");
			tooltip.SetTooltip(gotoLastButton);
		}

		private void filterTextBox_MouseEnter(object sender, EventArgs e)
		{
			// The localized format string receives the current mode as its argument.
			tooltip.Content.Text = String.Format(Messages.Get("FilterNodePageTooltip"), filterBy[filterByIndex]);
			tooltip.SetTooltip(filterTextBox);
		}

		private void applyFilterButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("ApplyFilterNodePageTootip");
			tooltip.SetTooltip(applyFilterButton);
		}

		private void applyFilterButton_Click(object sender, EventArgs e)
		{
			// A non-empty filter locks all page navigation. The text is added to the history only
			// when IsUseHistory is set.
			if (!String.IsNullOrEmpty(filterTextBox.Text))
			{
				gotoFirstButton.Enabled = false;
				gotoPrevButton.Enabled = false;
				gotoNextButton.Enabled = false;
				gotoLastButton.Enabled = false;
				currentPageNumericUpDown.Enabled = false;

				if (IsUseHistory)
				{
					history.Add(filterTextBox.Text);
					FillHistory();
				}
			}
			else
			{
				// Restores the jump buttons from the current page. The next line then enables the
				// spinner even when maxPage is 0.
				UpdateButtonsStatus();
				currentPageNumericUpDown.Enabled = true;
			}
			// The filter text is passed on whether or not it is empty.
			if(OnApplyFilterButtonClicked != null)
				OnApplyFilterButtonClicked(filterTextBox.Text);
		}

		private void filterTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Enter in the filter box acts like the apply button. The handler does not use its
			// sender or args.
			if (e.KeyCode == Keys.Return)
				applyFilterButton_Click(sender, null);
		}

		/// <summary>
		/// Enter only records the typed number when it lies within the spinner's range. Text that
		/// is not an integer is ignored. The page itself changes later, in ValueChanged.
		/// </summary>
		private void currentPageNumericUpDown_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				int pageNumber;
				// The range check uses the spinner's own Minimum and Maximum, not maxPage.
				if (Int32.TryParse(textBox.Text, out pageNumber) &&
					pageNumber >= currentPageNumericUpDown.Minimum && pageNumber <= currentPageNumericUpDown.Maximum)
					textValue = textBox.Text;
			}
		}

		private void currentPageNumericUpDown_UpButtonPressed(object sender, EventArgs e)
		{
			int pageNumber;
			// If parsing fails, pageNumber stays 0, so unreadable text steps up to "1" when
			// Maximum allows it. The step is only recorded here and is applied in ValueChanged.
			Int32.TryParse(textBox.Text, out pageNumber);
			if (pageNumber + 1 <= currentPageNumericUpDown.Maximum)
				textValue = (pageNumber + 1).ToString();
		}

		private void currentPageNumericUpDown_DownButtonPressed(object sender, EventArgs e)
		{
			int pageNumber;
			Int32.TryParse(textBox.Text, out pageNumber);
			// Records the step down only when it stays at or above Minimum. For example, "0" with
			// Minimum 0 records nothing.
			if (pageNumber - 1 >= currentPageNumericUpDown.Minimum)
				textValue = (pageNumber - 1).ToString();
		}

		/// <summary>
		/// Метод выделяет весь текст в текстовом поле элемента управления.
		/// </summary>
		private void textBox_MouseUp(object sender, MouseEventArgs e)
		{
			// Attached to the spinner's MouseUp in the constructor, not to the inner box's
			// MouseUp.
			textBox.SelectAll();
		}

		private void historyButton_CommandClick(object sender, CommandEventArgs e)
		{
			// Puts the chosen history entry into the filter box and applies it as if the apply
			// button had been pressed.
			filterTextBox.SetText(e.Command.Properties.Text);
			applyFilterButton_Click(null, null);
		}

		private void NodePageNavigator_Resize(object sender, EventArgs e)
		{
			// The filter box stretches with the control, so the history button is moved to stay
			// directly at its right edge.
			if (IsUseHistory)
				historyButton.Location = new Point(filterTextBox.Left + filterTextBox.Width, historyButton.Location.Y);
		}

		private void filterByOptionButton_CommandClick(object sender, CommandEventArgs e)
		{
			// The command's position becomes the filterBy index, which relies on the commands
			// matching filterBy entry by entry.
			filterByIndex = filterByOptionButton.Commands.IndexOf(e.Command);
			filterTextBox.Prompt = e.Command.Properties.Text;
		}

		private void historyButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("FilterHistory");
			tooltip.SetTooltip(historyButton);
		}

		private void filterByOptionButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("FilterChoice");
			tooltip.SetTooltip(filterByOptionButton);
		}
		#endregion

		#region свойства

		/// <summary>
		///  Свойство Получает/Устанавливает максимальную страницу.
		/// </summary>
		public int MaxPage
		{
			get
			{
				return maxPage;
			}

			set
			{
				maxPage = value;
				// The label shows the zero-based last index. With pages 0..2 it reads "/ 2".
				maxPagesLabel.Text = String.Format("/ {0}", maxPage);

				// Lowering Maximum below the current Value makes NumericUpDown clamp Value.
				// Reading Value back then keeps currentPage in range: page 5 with MaxPage set to 2
				// becomes page 2. No OnPageValueChanging or OnPageValueChanged is raised here.
				currentPageNumericUpDown.Maximum = maxPage;
				currentPage = (int) currentPageNumericUpDown.Value;
				textValue = currentPage.ToString();
				prevTextValue = textValue;
				UpdateButtonsStatus();
			}
		}

		/// <summary>
		///  Свойство Получает/Устанавливает текущую страницу.
		/// </summary>
		public int CurrentPage
		{
			get
			{
				return currentPage;
			}

			set
			{
				// The range test checks the page being left, not the new value. The new value is
				// not checked here, and the spinner's Value setter rejects values outside its
				// Minimum..Maximum.
				if (needProcessEvent && currentPage >= 0 && currentPage <= maxPage)
				{
				    var ev = new PageValueChangingArgs();
				    if (OnPageValueChanging != null)
                        OnPageValueChanging((int)currentPageNumericUpDown.Value, ev);

				    if (!ev.Cancel)
				    {
				        // With the guard off, the ValueChanged raised by the next Value assignment
				        // cannot start a second change. The guard is turned back on before
				        // OnPageValueChanged runs.
				        needProcessEvent = false;
				        currentPage = value;
				        currentPageNumericUpDown.Value = currentPage;
				        textValue = currentPage.ToString();
				        prevTextValue = textValue;
				        textBox.Text = textValue;
				        needProcessEvent = true;
				        UpdateButtonsStatus();
				        if (OnPageValueChanged != null)
				            OnPageValueChanged(currentPage);
				    }
				    else
				    {
				        // On cancel, the spinner and both text fields are reset to the page being
				        // kept. This undoes what the user typed or stepped.
				        needProcessEvent = false;
				        currentPageNumericUpDown.Value = currentPage;
				        textValue = currentPage.ToString();
				        prevTextValue = textValue;
				        textBox.Text = textValue;
				        needProcessEvent = true;
				    }
				}
			}
		}

		/// <summary>
		/// Свойство позволяющее включить/выключить возможность поиска
		/// </summary>
		public bool AllowFind
		{
			get
			{
				return filterTextBox.Enabled;
			}
			set
			{
				filterTextBox.Enabled = value;
				applyFilterButton.Enabled = value;
			}
		}

		/// <summary>
		/// Свойство позволяющее указать значение фильтра
		/// </summary>
		public string FilterValue
		{
			get
			{
				return filterTextBox.Text;
			}
			set
			{
				// Setting the filter also applies it, so it locks or unlocks navigation and raises
				// OnApplyFilterButtonClicked like a click would.
				filterTextBox.SetText(value);
				applyFilterButton_Click(null, null);
			}
		}

		public bool CustomCopyPasteKeyHandle
		{
			set
			{
				filterTextBox.CustomCopyPasteKeyHandle = value;
			}
		}

		public string PromptAddition
		{
			get
			{
				return filterBy[0];
			}
			set
			{
				// Null is stored as an empty mode. At design time only the list entry changes, and
				// the command, index and prompt stay as they are.
				filterBy[0] = value ?? "";
				if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
				{
					string prompt = String.Format("{0} '{1}'", Messages.Get("FilterBy"), filterBy[0]);
					// Command 0 is kept as the visible counterpart of filterBy[0]. It is created
					// here if the mode button has no commands yet.
					if (filterByOptionButton.Commands.Count > 0)
						filterByOptionButton.Commands[0].Properties.Text = prompt;
					else
					{
						var nCommand = new NCommand { Properties = { Text = prompt } };
						filterByOptionButton.Commands.Add(nCommand);
					}
					// Setting this property always selects mode 0 again at run time.
					filterByIndex = 0;
					filterTextBox.Prompt = prompt;
				}
			}
		}

		/// <summary>
		/// Признак необходимости использовать историю
		/// </summary>
		public bool IsUseHistory { get; set; }

		/// <summary>
		/// Очередь истории, для нарастающего списка
		/// </summary>
		public UniqueList<string> History
		{
			get
			{
				return history;
			}
			set
			{
				// The new list is only taken when IsUseHistory is already true. Otherwise the
				// value is dropped and only the layout below is refreshed.
				if (IsUseHistory)
				{
					history = new UniqueList<string>(value);
					FillHistory();
				}
				// The history button is shown only while there are entries.
				historyButton.Visible = history != null && history.Count != 0;
				Point buttonLocation = applyFilterButton.Location;
				// With no history, the apply button sits 5 pixels right of the filter box.
				// Otherwise it also leaves room for the history button's width.
				if (history != null && history.Count == 0)
				{
					var textBoxLocation = filterTextBox.Location;
					buttonLocation.X = textBoxLocation.X + filterTextBox.Width + 5;
					applyFilterButton.Location = buttonLocation;
				}
				else
				{
					buttonLocation.X = filterTextBox.Location.X + filterTextBox.Width +
							 historyButton.Width + 5;
					applyFilterButton.Location = buttonLocation;
				}
			}
		}
		/// <summary>
		/// Способ фильтрации
		/// </summary>
		public int FilterBy
		{
			get
			{
				return filterByIndex;
			}
			set
			{
				// Only an upper bound is checked against filterBy. The prompt is refreshed only at
				// run time.
				if (value < filterBy.Count)
				{
					filterByIndex = value;
					if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
					{
						filterTextBox.Prompt = String.Format("{0} '{1}'", Messages.Get("FilterBy"), filterBy[filterByIndex]);
					}
				}
			}
		}

		/// <summary>
		/// Способ фильтрации
		/// </summary>
		public string FilterBy2
		{
			get
			{
				return filterBy[filterByIndex];
			}
			set
			{
				// Selects the first mode equal to the given text. Text that is not in filterBy is
				// ignored.
				int index = filterBy.IndexOf(value);
				if (index != -1)
				{
					filterByIndex = index;
					if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
					{
						filterTextBox.Prompt = String.Format("{0} '{1}'", Messages.Get("FilterBy"), filterBy[filterByIndex]);
					}
				}
			}
		}
		#endregion

        #region Component Designer generated code

        /// <summary>
        /// Освобождает все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">Истинно, если управляемый ресурс должен быть уничтожен; иначе ложно.</param>
        protected override void Dispose( bool disposing )
		{
			// The tooltip is detached before the contained components are disposed.
			tooltip.RemoveTooltip();
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Требуемый метод для поддержки конструктора — не изменяйте 
		/// содержимое этого метода с помощью редактора кода.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(NodePageNavigator));
			this.tooltip = new Nevron.UI.WinForm.Controls.NTooltip();
			this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
			this.filterByOptionButton = new Nevron.UI.WinForm.Controls.NOptionButton();
			this.historyButton = new Nevron.UI.WinForm.Controls.NOptionButton();
			this.applyFilterButton = new Nevron.UI.WinForm.Controls.NButton();
			this.label1 = new System.Windows.Forms.Label();
			this.maxPagesLabel = new System.Windows.Forms.Label();
			this.gotoLastButton = new Nevron.UI.WinForm.Controls.NButton();
			this.gotoNextButton = new Nevron.UI.WinForm.Controls.NButton();
			this.gotoPrevButton = new Nevron.UI.WinForm.Controls.NButton();
			this.gotoFirstButton = new Nevron.UI.WinForm.Controls.NButton();
			this.filterTextBox = new Lanlara.Xml.TextBoxWithPrompt();
			this.currentPageNumericUpDown = new Lanlara.Xml.NumericUpDownEx();
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
			this.nDecorator1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.currentPageNumericUpDown)).BeginInit();
			this.SuspendLayout();
			// 
			// tooltip.Content
			// 
			this.tooltip.Content.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
			this.tooltip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Content.TreatAsOneEntity = false;
			// 
			// tooltip.Heading
			// 
			this.tooltip.Heading.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
			this.tooltip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Heading.TreatAsOneEntity = false;
			this.tooltip.HideDelay = 100;
			this.tooltip.ShowDelay = 700;
			// 
			// nDecorator1
			// 
			this.nDecorator1.Controls.Add(this.filterByOptionButton);
			this.nDecorator1.Controls.Add(this.historyButton);
			this.nDecorator1.Controls.Add(this.applyFilterButton);
			this.nDecorator1.Controls.Add(this.filterTextBox);
			this.nDecorator1.Controls.Add(this.currentPageNumericUpDown);
			this.nDecorator1.Controls.Add(this.label1);
			this.nDecorator1.Controls.Add(this.maxPagesLabel);
			this.nDecorator1.Controls.Add(this.gotoLastButton);
			this.nDecorator1.Controls.Add(this.gotoNextButton);
			this.nDecorator1.Controls.Add(this.gotoPrevButton);
			this.nDecorator1.Controls.Add(this.gotoFirstButton);
			this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.nDecorator1.Location = new System.Drawing.Point(0, 0);
			this.nDecorator1.Name = "nDecorator1";
			this.nDecorator1.Size = new System.Drawing.Size(291, 52);
			this.nDecorator1.TabIndex = 0;
			this.nDecorator1.Text = "nDecorator1";
			// 
			// filterByOptionButton
			// 
			this.filterByOptionButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.filterByOptionButton.ArrowWidth = 18;
			this.filterByOptionButton.Location = new System.Drawing.Point(4, 27);
			this.filterByOptionButton.Name = "filterByOptionButton";
			this.filterByOptionButton.Size = new System.Drawing.Size(18, 18);
			this.filterByOptionButton.TabIndex = 8;
			this.filterByOptionButton.UseVisualStyleBackColor = false;
			this.filterByOptionButton.Visible = false;
			this.filterByOptionButton.MouseEnter += new System.EventHandler(this.filterByOptionButton_MouseEnter);
			// 
			// historyButton
			// 
			this.historyButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.historyButton.ArrowWidth = 16;
			this.historyButton.Location = new System.Drawing.Point(241, 27);
			this.historyButton.Name = "historyButton";
			this.historyButton.Size = new System.Drawing.Size(16, 18);
			this.historyButton.TabIndex = 9;
			this.historyButton.UseVisualStyleBackColor = false;
			this.historyButton.Visible = false;
			this.historyButton.MouseEnter += new System.EventHandler(this.historyButton_MouseEnter);
			// 
			// applyFilterButton
			// 
			this.applyFilterButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.applyFilterButton.Image = ((System.Drawing.Image)(resources.GetObject("applyFilterButton.Image")));
			this.applyFilterButton.Location = new System.Drawing.Point(262, 26);
			this.applyFilterButton.Name = "applyFilterButton";
			this.applyFilterButton.Size = new System.Drawing.Size(20, 20);
			this.applyFilterButton.TabIndex = 10;
			this.applyFilterButton.TransparentBackground = true;
			this.applyFilterButton.UseVisualStyleBackColor = false;
			this.applyFilterButton.Click += new System.EventHandler(this.applyFilterButton_Click);
			this.applyFilterButton.MouseEnter += new System.EventHandler(this.applyFilterButton_MouseEnter);
			// 
			// label1
			// 
			this.label1.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.label1.AutoSize = true;
			this.label1.BackColor = System.Drawing.Color.Transparent;
			this.label1.Location = new System.Drawing.Point(51, 6);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(74, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "%NodePage%";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// maxPagesLabel
			// 
			this.maxPagesLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.maxPagesLabel.AutoSize = true;
			this.maxPagesLabel.BackColor = System.Drawing.Color.Transparent;
			this.maxPagesLabel.Location = new System.Drawing.Point(186, 5);
			this.maxPagesLabel.Name = "maxPagesLabel";
			this.maxPagesLabel.Size = new System.Drawing.Size(51, 13);
			this.maxPagesLabel.TabIndex = 4;
			this.maxPagesLabel.Text = "/ 100000";
			this.maxPagesLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// gotoLastButton
			// 
			this.gotoLastButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.gotoLastButton.Image = global::Lanlara.Xml.Properties.Resources.RightRight;
			this.gotoLastButton.Location = new System.Drawing.Point(269, 5);
			this.gotoLastButton.Name = "gotoLastButton";
			this.gotoLastButton.Size = new System.Drawing.Size(16, 16);
			this.gotoLastButton.TabIndex = 6;
			this.gotoLastButton.UseVisualStyleBackColor = false;
			this.gotoLastButton.Click += new System.EventHandler(this.gotoLastButton_Click);
			this.gotoLastButton.MouseEnter += new System.EventHandler(this.gotoLastButton_MouseEnter);
			// 
			// gotoNextButton
			// 
			this.gotoNextButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.gotoNextButton.Image = global::Lanlara.Xml.Properties.Resources.Right;
			this.gotoNextButton.Location = new System.Drawing.Point(247, 5);
			this.gotoNextButton.Name = "gotoNextButton";
			this.gotoNextButton.Size = new System.Drawing.Size(16, 16);
			this.gotoNextButton.TabIndex = 5;
			this.gotoNextButton.UseVisualStyleBackColor = false;
			this.gotoNextButton.Click += new System.EventHandler(this.gotoNextButton_Click);
			this.gotoNextButton.MouseEnter += new System.EventHandler(this.gotoNextButton_MouseEnter);
			// 
			// gotoPrevButton
			// 
			this.gotoPrevButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.gotoPrevButton.Image = ((System.Drawing.Image)(resources.GetObject("gotoPrevButton.Image")));
			this.gotoPrevButton.Location = new System.Drawing.Point(29, 5);
			this.gotoPrevButton.Name = "gotoPrevButton";
			this.gotoPrevButton.Size = new System.Drawing.Size(16, 16);
			this.gotoPrevButton.TabIndex = 1;
			this.gotoPrevButton.UseVisualStyleBackColor = false;
			this.gotoPrevButton.Click += new System.EventHandler(this.gotoPrevButton_Click);
			this.gotoPrevButton.MouseEnter += new System.EventHandler(this.gotoPrevButton_MouseEnter);
			// 
			// gotoFirstButton
			// 
			this.gotoFirstButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.gotoFirstButton.Image = global::Lanlara.Xml.Properties.Resources.LeftLeft;
			this.gotoFirstButton.Location = new System.Drawing.Point(7, 5);
			this.gotoFirstButton.Name = "gotoFirstButton";
			this.gotoFirstButton.Size = new System.Drawing.Size(16, 16);
			this.gotoFirstButton.TabIndex = 0;
			this.gotoFirstButton.UseVisualStyleBackColor = false;
			this.gotoFirstButton.Click += new System.EventHandler(this.gotoFirstButton_Click);
			this.gotoFirstButton.MouseEnter += new System.EventHandler(this.gotoFirstButton_MouseEnter);
			// 
			// filterTextBox
			// 
			this.filterTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.filterTextBox.CustomCopyPasteKeyHandle = false;
			this.filterTextBox.DelayedChangedEventTimeout = 500;
			this.filterTextBox.EnableDelayedChangedEvent = false;
			this.filterTextBox.Location = new System.Drawing.Point(22, 27);
			this.filterTextBox.Name = "filterTextBox";
			this.filterTextBox.Prompt = "";
			this.filterTextBox.Size = new System.Drawing.Size(219, 18);
			this.filterTextBox.TabIndex = 7;
			this.filterTextBox.TrimWhenPaste = true;
			this.filterTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.filterTextBox_KeyDown);
			this.filterTextBox.MouseEnter += new System.EventHandler(this.filterTextBox_MouseEnter);
			// 
			// currentPageNumericUpDown
			// 
			this.currentPageNumericUpDown.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.currentPageNumericUpDown.Location = new System.Drawing.Point(128, 5);
			this.currentPageNumericUpDown.Name = "currentPageNumericUpDown";
			this.currentPageNumericUpDown.Size = new System.Drawing.Size(54, 20);
			this.currentPageNumericUpDown.TabIndex = 3;
			this.currentPageNumericUpDown.ValueChanged += new System.EventHandler(this.currentPageNumericUpDown_ValueChanged);
			// 
			// NodePageNavigator
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.nDecorator1);
			this.Name = "NodePageNavigator";
			this.Size = new System.Drawing.Size(291, 52);
			this.Load += new System.EventHandler(this.NodePageNavigator_Load);
			this.Resize += new System.EventHandler(this.NodePageNavigator_Resize);
			((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
			this.nDecorator1.ResumeLayout(false);
			this.nDecorator1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.currentPageNumericUpDown)).EndInit();
			this.ResumeLayout(false);

}
		#endregion
	}
}
