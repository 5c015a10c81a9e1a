/*
 * Builds a window from Modules.ModuleUiList where the user picks a module and one of its inputs,
 * then sees that module's TEDS as name/value rows. Picking an entry only writes the choice back
 * into Modules or the module model, and Read and Save execute the module's commands. The form
 * redraws only when change notifications arrive. A Modules.PropertyChanged rebuilds the input list
 * and the rows, a Teds change on the selected module redraws the rows, and CanExecuteChanged keeps
 * the buttons enabled or disabled to match.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace MicPowerModuleApp
{
    /// <summary>
    /// The main window: the modules, the chosen module's inputs, and the TEDS read from the chosen input.
    /// </summary>
    public class MainForm : Form
    {
        private readonly Modules _modules;
        private readonly ComboBox _moduleBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly ComboBox _inputBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 50 };
        private readonly Button _readButton = new Button { Text = "Read" };
        private readonly Button _saveButton = new Button { Text = "Save..." };
        private readonly ListView _tedsView = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };

        public MainForm(Modules modules)
        {
            _modules = modules;
            Text = "Mic Power Module";
            Width = 640;
            Height = 480;
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { new Label { Text = "Module", AutoSize = true }, _moduleBox, new Label { Text = "Input", AutoSize = true }, _inputBox, _readButton, _saveButton });
            _tedsView.Columns.Add("Name", 200);
            _tedsView.Columns.Add("Value", 380);
            Controls.Add(_tedsView);
            // The bar is added after the Fill list so WinForms docks the bar to the top first, and
            // the list then fills only the space below it.
            Controls.Add(bar);

            foreach (var module in _modules.ModuleUiList)
            {
                _moduleBox.Items.Add(module);
                module.PropertyChanged += ModulePropertyChanged;
                // Any module's CanExecuteChanged triggers UpdateButtons, but UpdateButtons only
                // checks the selected module, so changes on other modules leave the buttons as
                // they were.
                module.ReadTedsCommand.CanExecuteChanged += (sender, e) => UpdateButtons();
                module.SaveTedsCommand.CanExecuteChanged += (sender, e) => UpdateButtons();
            }
            // The form does not redraw here; the input list and rows update through the
            // Modules.PropertyChanged handler wired below.
            _moduleBox.SelectedIndexChanged += (sender, e) => _modules.SelectedModule = (ModulUiModel)_moduleBox.SelectedItem;
            _inputBox.SelectedIndexChanged += (sender, e) => _modules.SelectedModule.InputNumber = (int)_inputBox.SelectedItem;
            _readButton.Click += (sender, e) => _modules.SelectedModule.ReadTedsCommand.Execute(null);
            _saveButton.Click += (sender, e) => _modules.SelectedModule.SaveTedsCommand.Execute(null);
            // Any property change on Modules, whatever its name, rebuilds the view for the
            // selected module. It is wired before the first selection below, so that selection
            // fills the view.
            _modules.PropertyChanged += (sender, e) => ShowSelectedModule();
            if (_moduleBox.Items.Count > 0)
            {
                // This runs after every handler is wired, so choosing the first module also pushes
                // it into Modules. With no modules nothing is selected, and UpdateButtons disables
                // both buttons if SelectedModule is null.
                _moduleBox.SelectedIndex = 0;
            }
            UpdateButtons();
        }

        private void ShowSelectedModule()
        {
            var module = _modules.SelectedModule;
            _inputBox.Items.Clear();
            _inputBox.Items.AddRange(module.InputList.Cast<object>().ToArray());
            // This restores the module's current input. The resulting SelectedIndexChanged writes
            // the same number back into InputNumber.
            _inputBox.SelectedItem = module.InputNumber;
            ShowTeds();
        }

        private void ModulePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Teds changes from modules that are not selected are ignored here; they appear once
            // that module is selected.
            if (sender == _modules.SelectedModule && e.PropertyName == nameof(ModulUiModel.Teds))
            {
                ShowTeds();
            }
        }

        private void ShowTeds()
        {
            _tedsView.Items.Clear();
            // A null Teds, or a KeyValues of null, leaves the list empty. BasicTeds returns null
            // when it has no fields.
            var keyValues = _modules.SelectedModule.Teds?.KeyValues;
            if (keyValues != null)
            {
                _tedsView.Items.AddRange(keyValues.Select(kv => new ListViewItem(new[] { kv.Name, kv.Value })).ToArray());
            }
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var module = _modules.SelectedModule;
            _readButton.Enabled = module != null && module.ReadTedsCommand.CanExecute(null);
            _saveButton.Enabled = module != null && module.SaveTedsCommand.CanExecute(null);
        }
    }
}
