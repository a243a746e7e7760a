using System.ComponentModel;
using RevitLiteShare.Export;

namespace RevitLiteShare.UI
{
    /// <summary>
    /// One model in the export list. Selected writes through to the unit, because
    /// ExportService.ExtractAndWrite filters on ExportUnit.Selected.
    /// </summary>
    public sealed class UnitRow : INotifyPropertyChanged
    {
        private bool _activeViewScope;

        public UnitRow(ExportUnit unit)
        {
            Unit = unit;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ExportUnit Unit { get; }
        public string Name => Unit.Name;
        public bool IsLoaded => Unit.IsLoaded;

        /// <summary>A link the active 3D view does not show stays unticked while that scope is on.</summary>
        public bool Selected
        {
            get => Unit.Selected;
            set
            {
                bool v = value && !HiddenInScope;
                bool changed = Unit.Selected != v;
                Unit.Selected = v;
                if (changed || v != value) Raise(nameof(Selected));
            }
        }

        public string CountText
        {
            get
            {
                if (!Unit.IsLoaded) return Unit.UnavailableReason ?? "未载入";
                if (HiddenInScope) return "当前三维视图中不可见";
                return Unit.ElementCountHint > 0 ? Unit.ElementCountHint.ToString("N0") + " 个构件" : "";
            }
        }

        private bool HiddenInScope => _activeViewScope && !Unit.IsHost && !Unit.VisibleInActiveView;

        /// <summary>True unticks a link the active 3D view does not show and says so; false restores the text.</summary>
        public void SetActiveViewScope(bool activeViewScope)
        {
            if (_activeViewScope == activeViewScope) return;
            _activeViewScope = activeViewScope;
            if (HiddenInScope) Selected = false;
            Raise(nameof(CountText));
        }

        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed class LevelRow
    {
        public LevelRow(string name, double elevationFeet)
        {
            Name = name;
            ElevationFeet = elevationFeet;
        }

        public string Name { get; }
        public double ElevationFeet { get; }
        public bool Selected { get; set; }
    }
}
