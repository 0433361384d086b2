/*
 * Hosts a WPF editor for building a math expression from tags, constants and library functions,
 * and checks it against a MathCalculation as it changes. Setup fills the tag and constant lists,
 * builds the function menu and sets the starting text; after that, clicks on grid rows, buttons
 * and menu items all go through InputStringToExpression. That method writes into whichever text
 * box last had focus, at the caret position saved when focus left it. Choosing a function fills a
 * parameter list whose edited values are turned into call text by Func.CompositeFunction when the
 * function is inserted.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelviRix.Data.Core;
using MelviRix.Math;

namespace MelviRix.Test.Editor
{
    public partial class MathExpressionEditor : UserControl, INotifyPropertyChanged
    {
        private MathCalculation calculator;
        private TextBox editingTextBox;
        /// <summary>
        /// Caret position saved when the edited box lost focus; -1 means nothing has been recorded
        /// yet, so text is appended to the end of the expression.
        /// </summary>
        private int editingTextBoxCaretIndex = -1;

        public ObservableCollection<TagInfoViewItem> ChannelViewItems { get; private set; }
        public ObservableCollection<VariableViewItem> ConstViewItems { get; private set; }
        public IFunction Func { get; private set; }
        /// <summary>
        /// The Func-based properties are null until a function is picked, and OnFunctionSelected
        /// raises PropertyChanged for each of them by name.
        /// </summary>
        public string FuncName { get { return Func?.Name; } }
        public string FuncInterface { get { return Func?.InterfaceDesc; } }
        public string FuncDes { get { return Func?.Description; } }
        public ObservableCollection<ParameterViewItem> ParamViewItems { get; private set; }

        public Visibility FuncDesVisibility
        {
            get
            {
                if (Func == null)
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MathExpressionEditor()
        {
            InitializeComponent();
            ChannelViewItems = new ObservableCollection<TagInfoViewItem>();
            ConstViewItems = new ObservableCollection<VariableViewItem>();
            ParamViewItems = new ObservableCollection<ParameterViewItem>();
        }

        /// <summary>
        /// The calculator is stored before tbExpression.Text is set because that assignment fires
        /// OnExpressionChanged, which validates through the calculator. The lists are cleared and
        /// refilled rather than replaced, so existing bindings keep seeing the same collections.
        /// </summary>
        public void Setup(MathCalculation calculator, List<TagInfo> tags, List<Variable> values, List<IFunction> functionList, string expression = "")
        {
            this.calculator = calculator;
            btnSelectFunc.ContextMenu = MakeFunctionMenu(functionList);
            ChannelViewItems.Clear();
            foreach (TagInfo tag in tags)
            {
                ChannelViewItems.Add(new TagInfoViewItem(tag));
            }
            ConstViewItems.Clear();
            foreach (Variable value in values)
            {
                ConstViewItems.Add(new VariableViewItem(value));
            }
            tbExpression.Text = expression;
            DataContext = this;
        }

        public string GetMathExpression()
        {
            return tbExpression.Text;
        }

        /// <summary>
        /// Empty text counts as valid without calling the calculator. The constant flag and value
        /// the calculator reports are discarded; only the result and message are passed on.
        /// </summary>
        public bool ValidMathExpression(out string checkMessage)
        {
            checkMessage = "";
            bool constant = false;
            object value = null;
            return tbExpression.Text.Length <= 0 || calculator.ValidMathExpression(tbExpression.Text, ref checkMessage, ref constant, ref value);
        }

        private void OnVariableNoClicked(object sender, RoutedEventArgs e)
        {
            var item = dgChannel.SelectedItem as TagInfoViewItem;
            if (editingTextBox != null && item != null)
            {
                InputStringToExpression(item.VariableNo);
            }
        }

        /// <summary>
        /// In the expression box the tag is inserted as tag("TagNo"). In any other box it is
        /// inserted only when a parameter row is selected: a TagIndex parameter gets the tag's
        /// numeric index, any other type gets the tag("...") form.
        /// </summary>
        private void OnTagNoClicked(object sender, RoutedEventArgs e)
        {
            var item = dgChannel.SelectedItem as TagInfoViewItem;
            if (editingTextBox != null && item != null)
            {
                if (editingTextBox == tbExpression)
                {
                    InputStringToExpression(string.Format("tag(\"{0}\")", item.TagNo));
                    return;
                }
                Parameter param = (dgParam.SelectedItem as ParameterViewItem)?.Value;
                if (param != null)
                {
                    if (param.Type == ParamTypes.TagIndex)
                    {
                        InputStringToExpression(item.Tag.index.ToString());
                        return;
                    }
                    InputStringToExpression(string.Format("tag(\"{0}\")", item.TagNo));
                }
            }
        }

        private void OnConstNameClicked(object sender, RoutedEventArgs e)
        {
            var item = dgConst.SelectedItem as VariableViewItem;
            if (editingTextBox != null && item != null)
            {
                InputStringToExpression(item.Value.Name);
            }
        }

        /// <summary>
        /// Opens the function menu on a normal click, anchored to the button; Handled stops further
        /// routing of the click.
        /// </summary>
        private void OnSelectFunction(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = btnSelectFunc.ContextMenu;
            menu.PlacementTarget = btnSelectFunc;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void OnFunctionSelected(object sender, RoutedEventArgs e)
        {
            var function = (sender as MenuItem).Tag as IFunction;
            Func = function;
            // A new collection is created, not the old one cleared, so the binding only sees it
            // through the ParamViewItems change notification raised below.
            ParamViewItems = new ObservableCollection<ParameterViewItem>();
            foreach (Parameter param in function.Variables)
            {
                ParamViewItems.Add(new ParameterViewItem(param));
            }
            OnPropertyChanged("FuncName");
            OnPropertyChanged("FuncInterface");
            OnPropertyChanged("FuncDes");
            OnPropertyChanged("ParamViewItems");
            OnPropertyChanged("FuncDesVisibility");
        }

        private void OnClearFunction(object sender, RoutedEventArgs e)
        {
            tbExpression.Text = "";
            editingTextBoxCaretIndex = 0;
        }

        private void OnInsertFunction(object sender, RoutedEventArgs e)
        {
            if (Func != null)
            {
                // Commits any pending cell edit first, so the parameter values the grid is still
                // editing are included in the text CompositeFunction builds. The call is appended
                // at the end of the expression, not at the caret.
                dgParam.CommitEdit();
                tbExpression.Text = tbExpression.Text + Func.CompositeFunction();
            }
        }

        private void OnExpressionChanged(object sender, TextChangedEventArgs e)
        {
            string message;
            if (ValidMathExpression(out message))
            {
                tbExpression.Foreground = Brushes.Black;
                return;
            }
            tbExpression.Foreground = Brushes.Red;
        }

        private void OnTextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            editingTextBox = textBox;
        }

        /// <summary>
        /// Clicking an input button or grid row moves focus away, so the caret is saved here; it
        /// marks where the next insertion lands.
        /// </summary>
        private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            editingTextBox = textBox;
            editingTextBoxCaretIndex = textBox.CaretIndex;
        }

        private void OnInputBtnClicked(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            InputStringToExpression(button.Tag as string);
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Each function's Category is split on '/' and walked up to four levels deep, reusing
        /// submenus with the same header; deeper levels are ignored. For example "Math/Trig" puts
        /// the function under a "Math" menu, then a "Trig" submenu.
        /// </summary>
        private ContextMenu MakeFunctionMenu(List<IFunction> functions)
        {
            var contextMenu = new ContextMenu();
            char[] separator = new char[] { '/' };
            foreach (IFunction function in functions)
            {
                string[] categories = function.Category.Split(separator);
                MenuItem menu = null;
                if (categories.Length != 0)
                {
                    menu = FindMenu(contextMenu.Items, categories[0]);
                    if (menu == null)
                    {
                        menu = new MenuItem() { Header = categories[0] };
                        contextMenu.Items.Add(menu);
                    }
                }
                MenuItem parent = menu;
                if (categories.Length > 1)
                {
                    menu = FindMenu(parent.Items, categories[1]);
                    if (menu == null)
                    {
                        menu = new MenuItem() { Header = categories[1] };
                        parent.Items.Add(menu);
                    }
                }
                parent = menu;
                if (categories.Length > 2)
                {
                    menu = FindMenu(parent.Items, categories[2]);
                    if (menu == null)
                    {
                        menu = new MenuItem() { Header = categories[2] };
                        parent.Items.Add(menu);
                    }
                }
                parent = menu;
                if (categories.Length > 3)
                {
                    menu = FindMenu(parent.Items, categories[3]);
                    if (menu == null)
                    {
                        menu = new MenuItem() { Header = categories[3] };
                        parent.Items.Add(menu);
                    }
                }
                parent = menu;
                if (parent != null)
                {
                    // WPF treats a single underscore in a menu header as an access-key marker, so
                    // underscores are doubled to show them literally.
                    var item = new MenuItem() { Header = function.Name.Replace("_", "__"), Tag = function };
                    item.ToolTip = function.Description;
                    item.Click += OnFunctionSelected;
                    parent.Items.Add(item);
                }
            }
            return contextMenu;
        }

        private MenuItem FindMenu(ItemCollection items, string title)
        {
            MenuItem found = null;
            // Stops at the first item whose header text matches exactly, so duplicate category
            // names merge into one submenu.
            for (int i = 0; i < items.Count && found == null; i++)
            {
                var item = items[i] as MenuItem;
                if (item.Header.ToString() == title)
                {
                    found = item;
                }
            }
            return found;
        }

        private void InputStringToExpression(string text)
        {
            if (editingTextBox != null)
            {
                string input = text;
                string oldText = editingTextBox.Text;
                string newText = "";
                // In the expression box the text is inserted at the saved caret: with "a+b", caret
                // 2 and input "c", the result is "a+cb" and the caret moves to 3. Any other box
                // has its whole text replaced and the caret put at the end.
                if (editingTextBox == tbExpression)
                {
                    if (editingTextBoxCaretIndex >= 0)
                    {
                        newText = string.Format("{0}{1}{2}", oldText.Substring(0, editingTextBoxCaretIndex), input, oldText.Substring(editingTextBoxCaretIndex, oldText.Length - editingTextBoxCaretIndex));
                    }
                    else
                    {
                        newText = string.Format("{0}{1}", oldText, input);
                    }
                    editingTextBoxCaretIndex += input.Length;
                }
                else
                {
                    newText = input;
                    editingTextBoxCaretIndex = input.Length;
                }
                editingTextBox.Focus();
                editingTextBox.Text = newText;
                editingTextBox.CaretIndex = editingTextBoxCaretIndex;
            }
        }

        /// <summary>
        /// Turns a channel number into expression text: "C3" becomes "tag(2)" (the number less
        /// one), "A5" becomes tag("A5"), and anything else, including one-character input or a
        /// letter not followed by an integer, is returned unchanged.
        /// </summary>
        protected string GetTagExpression(string chNo)
        {
            string expression = chNo;
            if (chNo.Length > 1)
            {
                int index;
                if ((chNo[0] == 'C' || chNo[0] == 'c') && int.TryParse(chNo.Substring(1), out index))
                {
                    expression = "tag(" + (index - 1) + ")";
                }
                else if ((chNo[0] == 'A' || chNo[0] == 'a') && int.TryParse(chNo.Substring(1), out index))
                {
                    expression = "tag(\"" + chNo + "\")";
                }
            }
            return expression;
        }
    }
}
