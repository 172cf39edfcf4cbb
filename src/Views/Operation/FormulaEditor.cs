/*
 * A templated WPF control for editing formulas that keeps a list of FormulaVM entries in
 * ItemsSource. The text box template part is looked up once the template is applied. Three static
 * routed commands, bound to handlers for each instance, insert a token at the caret, append a
 * default formula, or remove a given one.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using IDS.Views.Operation.Mathematics;

#endregion

namespace IDS.Views.Operation
{
    [Description("Custom formula editor.")]
    [TemplatePart(Name = "PART_Editor", Type = typeof(TextBox))]
    public class FormulaEditor : Control
    {
        private const string CategoryMiscellaneous = "Miscellaneous";

        private TextBox _editor;

        /// <summary>
        /// Registered with no default value, so ItemsSource is null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<FormulaVM>),
                                        typeof(FormulaEditor));

        /// <summary>
        /// The commands are static and shared by every editor. Routing runs the handler bound on
        /// the editor that the command source sits inside.
        /// </summary>
        public static RoutedCommand InsertTokenCommand { get; }  = new RoutedCommand();
        public static RoutedCommand AddFormulaCommand { get; } = new RoutedCommand();
        public static RoutedCommand RemoveFormulaCommand { get; } = new RoutedCommand();

        static FormulaEditor()
        {
            // Override style key.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FormulaEditor),
                                                     new FrameworkPropertyMetadata(typeof(FormulaEditor)));
        }

        /// <summary>
        /// The bindings are added per instance, so each editor's handlers work on its own _editor
        /// and ItemsSource.
        /// </summary>
        public FormulaEditor()
        {
            CommandBindings.Add(new CommandBinding(InsertTokenCommand, InsertToken));
            CommandBindings.Add(new CommandBinding(AddFormulaCommand, AddFormulaCommandAction));
            CommandBindings.Add(new CommandBinding(RemoveFormulaCommand, RemoveFormulaCommandAction));
        }

        [Description("Custom signal names collection.")]
        [Category(CategoryMiscellaneous)]
        public ObservableCollection<FormulaVM> ItemsSource
        {
            get { return (ObservableCollection<FormulaVM>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // FindName returns null when the template has no PART_Editor. InsertToken then does
            // nothing until a template with that part is applied.
            _editor = (TextBox)Template.FindName("PART_Editor", this);
        }

        /// <summary>
        /// Inserts the text given as the command parameter at the caret. A '#' in the token marks
        /// where the caret goes afterwards. Only the first '#' counts and is removed.
        /// </summary>
        private void InsertToken(object sender, ExecutedRoutedEventArgs e)
        {
            string commandparam = e.Parameter as string;

            if (commandparam != null && _editor != null)
            {
                // Focus goes back to the text box, so the caret set below shows after a button
                // click.
                _editor.Focus();

                int newCaretIndex;
                int sharpIndex = commandparam.IndexOf('#');

                if (sharpIndex < 0)
                {
                    // When the caret is already at the end, the token is appended and the caret
                    // moves to the new end.
                    if (_editor.CaretIndex == _editor.Text.Length)
                    {
                        _editor.Text += commandparam;
                        _editor.CaretIndex = _editor.Text.Length;

                        return;
                    }

                    newCaretIndex = _editor.CaretIndex + commandparam.Length;
                    _editor.Text = _editor.Text.Insert(_editor.CaretIndex, commandparam);
                    _editor.CaretIndex = newCaretIndex;

                    return;
                }

                // With text "ab", the caret at the end and "sin(#)", sharpIndex is 4. The token
                // becomes "sin()", the text becomes "absin()" and the caret ends at 4 + 2 = 6,
                // between the parentheses.
                commandparam = commandparam.Remove(sharpIndex, 1);

                int newCaretIndex2;

                if (_editor.CaretIndex == _editor.Text.Length)
                {
                    newCaretIndex2 = sharpIndex + _editor.Text.Length;
                    _editor.Text += commandparam;
                    _editor.CaretIndex = newCaretIndex2;

                    return;
                }

                // The caret is saved first because assigning Text moves it. With text "ab", the
                // caret at 1 and "sin(#)", the text becomes "asin()b" and the caret goes to 1 + 4
                // = 5.
                int caretIndex = _editor.CaretIndex;
                _editor.Text = _editor.Text.Insert(_editor.CaretIndex, commandparam);
                _editor.CaretIndex = caretIndex + sharpIndex;
            }
        }

        /// <summary>
        /// Needs ItemsSource to be set. The new entry becomes the current item of the collection's
        /// default view, so controls that follow that view's current item show it.
        /// </summary>
        private void AddFormulaCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            ItemsSource.Add(new FormulaVM() { Name = "New Formula", Value = "x + y + z", IsEditable = true, IsDeletable = true });
            CollectionViewSource.GetDefaultView(ItemsSource).MoveCurrentTo(ItemsSource[ItemsSource.Count - 1]);
        }

        private void RemoveFormulaCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter must be a FormulaVM or null. Removing an entry that isn't in the list
            // leaves the list unchanged.
            ItemsSource.Remove((FormulaVM)e.Parameter);
        }

        public class FormulaVM
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public bool IsEditable { get; set; }
            public bool IsDeletable { get; set; }

            /// <summary>
            /// The underlying formula model
            /// </summary>
            public Formula Model { get; set; }
        }
    }
}
