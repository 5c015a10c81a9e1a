/*
 * Wraps a list of acquisition modules as bindable UI models. Modules builds one ModulUiModel per
 * entry of the shared ModuleList, handing each model the list's ReadTeds method so it can read
 * TEDS for a channel and wrap the result in a TedsUiModel. The other Modules methods pass
 * channel-numbered calls straight to that ModuleList. ReadCommand and SaveCsvFileCommand are
 * ICommand adapters over delegates, and each module model raises their CanExecuteChanged when the
 * input number, input list or TEDS changes, so bound controls re-query them. Saving is enabled
 * only after a TEDS has been read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using MicPowerModule;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using DalleVex.Om.Acquisitions;
using DalleVex.TEDS;
using DalleVex.Om.PpcLib;
using DalleVex.Om.PpcLib.Modules;

namespace MicPowerModuleApp
{
    public class Modules : INotifyPropertyChanged
    {
        private readonly ModuleList _moduleList;
        public ObservableCollection<ModulUiModel> ModuleUiList { get; }

        public Modules()
        {
            // The collection is filled once from ModuleInfoList at construction, so modules that
            // appear in the ModuleList later are not added to ModuleUiList.
            _moduleList = new ModuleList();
            ModuleUiList = new ObservableCollection<ModulUiModel>(_moduleList.ModuleInfoList.Select(info => new ModulUiModel(info, _moduleList.ReadTeds)));
        }

        private ModulUiModel _selectedModule;
        public ModulUiModel SelectedModule
        {
            get { return _selectedModule; }
            set
            {
                _selectedModule = value;
                OnPropertyChanged(nameof(SelectedModule));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Scans modules in list order and reads TEDS on the first one whose InputList holds ch,
        /// returning that module's new Teds. For example, with modules on inputs [1,2] and [3,4],
        /// GetTeds(3) reads through the second module and also replaces its Teds property. Returns
        /// null when no module lists the channel.
        /// </summary>
        public TedsUiModel GetTeds(int ch)
        {
            foreach (var module in ModuleUiList)
            {
                if (module.InputList.Contains(ch))
                {
                    module.ReadTeds(ch);
                    return module.Teds;
                }
            }
            return null;
        }

        /// <summary>
        /// These members pass their arguments unchanged to the shared ModuleList, and return
        /// whatever it returns.
        /// </summary>
        public string ReadUserData(int ch) { return _moduleList.ReadUserData(ch); }
        public bool WriteUserData(int ch, string userData) { return _moduleList.WriteUserData(ch, userData); }
        public bool InitSysCheckUserData(int ch, string pid, string tc, string tc2) { return _moduleList.InitSysCheckUserData(ch, pid, tc, tc2) ; }
        public bool WriteStdTeds(int ch, byte[] tedsData) { return _moduleList.WriteStdTeds(ch, tedsData); }
        public byte[] ReadTedsMemory(int ch) { return _moduleList.ReadTedsMemory(ch); }

        public SysCheckEnvValues SysCheckReadEnv(int channel)
        {
            return _moduleList.SysCheckReadEnv(channel);
        }
        public void SysCheckEnableLed(int channel, int redTime, int greenTime, int blueTime)
        {
            _moduleList.SysCheckEnableLed(channel, redTime, greenTime, blueTime);
        }

        public void SysCheckSetRefValue(int channel, string refType, string refValue)
        {
            _moduleList.SysCheckSetRefValue(channel, refType, refValue);
        }

        public string SysCheckGetRefValue(int channel, string refType)
        {
            return _moduleList.SysCheckGetRefValue(channel, refType);
        }

        public void SysCheckEnableGen(int channel, bool enabled, int freq)
        {
            _moduleList.SysCheckEnableGen(channel, enabled, freq);
        }
    }

    public class ModulUiModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared channel reader supplied by Modules; it takes a channel number and returns that
        /// channel's TEDS.
        /// </summary>
        private readonly Func<int, ITeds> _readTeds;
        private readonly ReadCommand _readTedsCommand;
        private readonly SaveCsvFileCommand _saveCsvFileCommand;

        public ModulUiModel(IMicPowerModuleInfo info, Func<int, ITeds> readTeds)
        {
            _readTeds = readTeds;
            ModelName = info.Model;
            SerialNumber = info.SerialNumber;
            _inputsList = new List<int>();
            // Each channel entry is taken as a byte and stored widened to int, so the input list
            // holds values 0 to 255.
            foreach (byte ch in info.ChList)
            {
                _inputsList.Add(ch);
            }
            // The selected input starts at the module's first channel. A module with no channels
            // gets 0, which is not in its empty list, so the read command starts disabled.
            _inputNumber = _inputsList.Count > 0 ? _inputsList[0] : 0;
            // Both lambdas ignore the command parameter and use the current _inputNumber. The read
            // is enabled only while that number is one of this module's inputs: with inputs [1,2],
            // InputNumber 5 disables it.
            _readTedsCommand = new ReadCommand(i => _inputsList.Contains(_inputNumber), i => ReadTeds(_inputNumber));
            // Saving is allowed only once a TEDS has been read, and the dialog opens in the user's
            // Personal folder.
            _saveCsvFileCommand = new SaveCsvFileCommand(() => _teds != null, SaveFile, Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// arg must be a boxed int, since the cast unboxes it; any other type throws. Assigning
        /// Teds raises its change notification and refreshes the save command.
        /// </summary>
        public void ReadTeds(object arg)
        {
            Teds = new TedsUiModel(_readTeds((int) arg));
        }

        public override string ToString()
        {
            return "SN:" + SerialNumber + ", " + ModelName;
        }

        /// <summary>
        /// Always passes overwrite as true, because the save dialog has already asked the user
        /// before replacing a file.
        /// </summary>
        private void SaveFile(string filename)
        {
            _teds?.Save(filename, true);
        }

        private List<int> _inputsList;

        /// <summary>
        /// Replacing the list re-evaluates the read command. NumberedInputs and Description are not
        /// re-notified.
        /// </summary>
        public List<int> InputList
        {
            get { return _inputsList; }
            set
            {
                _inputsList = value;
                OnPropertyChanged(nameof(InputList));
                _readTedsCommand.RaiseCanExecuteChanged();
            }
        }

        public string NumberedInputs
        {
            get
            {
                // Joins with a trailing comma, then trims it. [1,2,3] gives "1,2,3" and an empty
                // list gives an empty string.
                return InputList.Aggregate(string.Empty, (current, t) => current + $"{t},").TrimEnd(',');
            }
        }

        private int _inputNumber;
        public int InputNumber
        {
            get { return _inputNumber; }
            // A new input number can enable or disable reading, so the command is told to
            // re-query.
            set
            {
                _inputNumber = value;
                OnPropertyChanged(nameof(InputNumber));
                _readTedsCommand.RaiseCanExecuteChanged();
            }
        }

        public ICommand ReadTedsCommand => _readTedsCommand;

        public ICommand SaveTedsCommand => _saveCsvFileCommand;

        private string _modelName;
        public string ModelName
        {
            get { return _modelName; }
            set
            {
                _modelName = value;
                OnPropertyChanged(nameof(ModelName));
            }
        }

        private string _serial;
        public string SerialNumber
        {
            get { return _serial; }
            set
            {
                _serial = value;
                OnPropertyChanged(nameof(SerialNumber));
            }
        }

        public string Description
        {
            // Combines the SN/model text from ToString with the input list, for example
            // "Inputs:[1,2]" for inputs 1 and 2.
            get { return ToString() + " Inputs:[" + string.Join(",", InputList) + "]"; }
        }

        private TedsUiModel _teds;
        public TedsUiModel Teds
        {
            get { return _teds; }
            // The setter is private, so only ReadTeds replaces the model. Each replacement
            // re-evaluates whether saving is possible.
            private set
            {
                _teds = value;
                OnPropertyChanged(nameof(Teds));
                _saveCsvFileCommand.RaiseCanExecuteChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Asks for a target file with a save dialog and hands the chosen path to the owner's save
    /// action. CanExecute ignores its parameter and only asks the owner's predicate.
    /// </summary>
    public class SaveCsvFileCommand : ICommand
    {
        private readonly Func<bool> _canSave;
        private readonly Action<string> _saveAction;
        private readonly Environment.SpecialFolder _initialFolder;

        public SaveCsvFileCommand(Func<bool> canSave, Action<string> saveAction, Environment.SpecialFolder initialFolder)
        {
            _canSave = canSave;
            _saveAction = saveAction;
            _initialFolder = initialFolder;
        }

        public bool CanExecute(object parameter)
        {
            return _canSave();
        }

        /// <summary>
        /// Shows a modal dialog that filters for .csv files and asks before overwriting. The save
        /// action runs only on OK, so Cancel does nothing. Execute does not check CanExecute
        /// itself.
        /// </summary>
        public void Execute(object parameter)
        {
            var dialog = new SaveFileDialog
            {
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(_initialFolder),
                DefaultExt = ".csv",
                Filter = "CSV file (.csv)|*.csv",
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                _saveAction(dialog.FileName);
            }
        }

        /// <summary>
        /// The owner must call this whenever the state behind _canSave changes, or bound controls
        /// keep a stale enabled state.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }

        public event EventHandler CanExecuteChanged;
    }


    /// <summary>
    /// Forwards CanExecute and Execute, with their parameter, to the two delegates supplied by the
    /// owner.
    /// </summary>
    public class ReadCommand : ICommand
    {
        private readonly Action<object> _readFunc;
        private readonly Func<object, bool> _canRead;
        public ReadCommand(Func<object, bool> canRead, Action<object> readFunc)
        {
            _readFunc = readFunc;
            _canRead = canRead;
        }

        public bool CanExecute(object parameter)
        {
            return _canRead(parameter);
        }

        public void Execute(object parameter)
        {
            _readFunc(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }

        public event EventHandler CanExecuteChanged;
    }

    /// <summary>
    /// Read-only view of an ITeds. Each property reads the underlying TEDS on every get, with no
    /// caching.
    /// </summary>
    public class TedsUiModel : INotifyPropertyChanged
    {
        private readonly ITeds _teds;

        public TedsUiModel(ITeds t)
        {
            _teds = t;
        }

        public string ManufactureId => _teds.ManufactureId;
        public string ManufactureName => _teds.ManufactureName;
        public string ModelNumber => _teds.ModelNumber;
        public string VersionLetter => _teds.VersionLetter;
        public string SerialNumber => _teds.SerialNumber;
        public string Sensitivity => _teds.Sensitivity;
        public string TemplateId => _teds.TemplateId;

        public string GetValue(string name) => _teds.GetValue(name);

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public List<ITedsKeyValue> KeyValues => _teds.KeyValues;

        /// <summary>
        /// Delegates to the wrapped TEDS. The overwrite behaviour is decided by the ITeds
        /// implementation.
        /// </summary>
        public void Save(string filename, bool overwrite)
        {
            _teds.Save(filename, overwrite);
        }
    }
}
