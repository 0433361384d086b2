/*
 * Edits a formula through three rows: a combo of formula kinds, a parameter text box and a
 * read-only expression line. The constructor finds the kinds by reflection over the assembly that
 * declares IFormula. It keeps each concrete class that implements IFormula and has a parameterless
 * constructor, sorted by type name. SetupFormulaPanel fills the controls from a formula. Any edit
 * then rebuilds a fresh formula through GetCurrentFormula and shows its expression. Each call to
 * GetCurrentFormula makes a new instance, so the result never is the object passed to
 * SetupFormulaPanel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Edits one metric's pass formula: the kind of formula (every IFormula of LibTestLogic, such as
    /// "＞a", "a～b" or "a±b") and its parameters, typed as numbers separated by commas or spaces.
    /// </summary>
    public class WFormulaPanel : UserControl
    {
        /// <summary>
        /// Combo item that pairs a formula type with the text the combo shows for it.
        /// </summary>
        private class FormulaKind
        {
            public Type Type { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// DisplayMemberPath makes the combo show FormulaKind.Name.
        /// </summary>
        private readonly ComboBox cbFormulaType = new ComboBox() { DisplayMemberPath = "Name", Margin = new Thickness(4) };
        private readonly TextBox tbParams = new TextBox() { Margin = new Thickness(4) };
        /// <summary>
        /// Shows the expression of the formula built from the current inputs, or stays blank when
        /// none can be built.
        /// </summary>
        private readonly TextBlock tbExpression = new TextBlock() { Margin = new Thickness(4) };

        public WFormulaPanel()
        {
            // Labels go in an auto-sized first column and editors in the stretched second one,
            // over three auto-height rows.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 3; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            }
            AddRow(grid, 0, "Formula", cbFormulaType);
            AddRow(grid, 1, "Parameters", tbParams);
            AddRow(grid, 2, "Expression", tbExpression);
            Content = grid;

            // Each kind is shown by a sample of its expression with the parameters 1 and 2.
            cbFormulaType.ItemsSource = typeof(IFormula).Assembly.GetTypes()
                .Where(t => typeof(IFormula).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(t => t.Name)
                .Select(t => new FormulaKind() { Type = t, Name = MakeKindName(t) })
                .ToList();
            // Both handlers rebuild the expression, so changes made by SetupFormulaPanel also fire
            // them.
            cbFormulaType.SelectionChanged += (s, e) => UpdateExpression();
            tbParams.TextChanged += (s, e) => UpdateExpression();
        }

        /// <summary>
        /// Shows the formula's kind and parameters; a null formula leaves nothing selected.
        /// </summary>
        public void SetupFormulaPanel(IFormula formula)
        {
            // The cast holds because the constructor sets ItemsSource to a List. A formula whose
            // type is not in that list leaves nothing selected.
            var kinds = (List<FormulaKind>)cbFormulaType.ItemsSource;
            cbFormulaType.SelectedItem = formula == null ? null : kinds.FirstOrDefault(k => k.Type == formula.GetType());
            // Parameters are written in the current culture and joined by ", ". A null formula or
            // null paramList gives an empty box.
            tbParams.Text = (formula == null || formula.paramList == null) ? "" :
                string.Join(", ", formula.paramList.Select(p => p.ToString(CultureInfo.CurrentCulture)));
            // Called directly because setting an unchanged selection or text raises no change
            // event.
            UpdateExpression();
        }

        /// <summary>
        /// A new formula of the selected kind with the typed parameters, or null when no kind is
        /// selected, a parameter is not a number or the formula rejects its parameters.
        /// </summary>
        public IFormula GetCurrentFormula()
        {
            var kind = cbFormulaType.SelectedItem as FormulaKind;
            List<double> parameters;
            // Empty text parses to an empty list and passes this check. Whether no parameters are
            // acceptable is decided by CheckParamValid.
            if (kind == null || !ParseParams(tbParams.Text, out parameters))
            {
                return null;
            }

            // Every listed kind was filtered to have a parameterless constructor, which this call
            // uses.
            var formula = (IFormula)Activator.CreateInstance(kind.Type);
            formula.paramList = parameters;
            // For example, the text "1, 2" gives paramList [1, 2], and the formula is returned
            // only if it accepts them.
            return formula.CheckParamValid() ? formula : null;
        }

        private void UpdateExpression()
        {
            var formula = GetCurrentFormula();
            tbExpression.Text = formula == null ? "" : formula.FormulaExpression;
        }

        private static bool ParseParams(string text, out List<double> parameters)
        {
            parameters = new List<double>();
            // Splits on commas, spaces and semicolons and drops empty pieces, so "1,, 2" gives [1,
            // 2]. Null text gives an empty list and true.
            foreach (var item in (text ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double value;
                // The first piece that is not a number fails the whole parse.
                if (!double.TryParse(item, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                {
                    return false;
                }
                parameters.Add(value);
            }
            return true;
        }

        private static string MakeKindName(Type type)
        {
            // Stays empty when creating the formula or reading its expression fails, which leaves
            // the type name alone.
            string sample = "";
            try
            {
                var formula = (IFormula)Activator.CreateInstance(type);
                // The sample expression uses the parameters 1 and 2 for every kind.
                formula.paramList = new List<double>() { 1, 2 };
                sample = formula.FormulaExpression;
            }
            catch (Exception)
            {
            }
            // A sample S of type T gives "S  (T)"; an empty or failed sample gives just T.
            return string.IsNullOrEmpty(sample) ? type.Name : string.Format("{0}  ({1})", sample, type.Name);
        }

        /// <summary>
        /// Puts the label in column 0 and the element in column 1 of the given row.
        /// </summary>
        private static void AddRow(Grid grid, int row, string title, UIElement element)
        {
            var label = new Label() { Content = title };
            Grid.SetRow(label, row);
            Grid.SetRow(element, row);
            Grid.SetColumn(element, 1);
            grid.Children.Add(label);
            grid.Children.Add(element);
        }
    }
}
