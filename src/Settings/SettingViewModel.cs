/*
 * Backs the settings window. The constructor copies the shared SingletonSettings values into
 * bindable Ref holders, and each generated command writes one holder's value back to that shared
 * object as the user changes it. Nothing is persisted until the WindowClosed command calls Save,
 * so earlier changes live only in memory. The focal length is checked before it is stored, and its
 * error text comes from a string file chosen by the UI culture.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using EvmeVo.DataType;
using EvmeVo.Extension;
using System.Windows;
using System.Windows.Controls;
using EvmeVo.Properties;

namespace EvmeVo.Settings;

public partial class SettingViewModel
{
    /// <summary>
    /// Set through ManualGuideEnableAction and invoked after the manual-guide flag is updated, so
    /// the receiver reads the new state.
    /// </summary>
    private Action? _manualGuideEnableAction;

    public ObservableCollection<GuideThreshold> GuideThresholds { get => _guideThresholds; set => _guideThresholds = value; }
    /// <summary>
    /// Holds the chosen entry's Value, not its list position: 1.0 matches "1px". The constructor
    /// replaces this start value with the stored setting.
    /// </summary>
    public Ref<double> SelectedGuideThresholdId { get; } = new Ref<double>(1.0);

    private ObservableCollection<GuideThreshold> _guideThresholds = new ObservableCollection<GuideThreshold>()
    {
        new GuideThreshold() { Name = "0.25px" , Value = 0.25 },
        new GuideThreshold() { Name = "0.5px", Value = 0.5 },
        new GuideThreshold() { Name = "1px", Value = 1.0 },
        new GuideThreshold() { Name = "1.5px", Value = 1.5 },
        new GuideThreshold() { Name = "2px", Value = 2.0 },
    };

    public ObservableCollection<ListItem> BacklashCorrections { get => _backlashCorrections; set => _backlashCorrections = value; }
    /// <summary>
    /// The 0.6 start value only lasts until the constructor copies in the stored
    /// BacklashCorrection.
    /// </summary>
    public Ref<double> SelectedBacklashCorrectionId { get; } = new Ref<double>(0.6D);
    private ObservableCollection<ListItem> _backlashCorrections = new ObservableCollection<ListItem>()
    {
        new ListItem() { Name = "100%" , Value = 1.0 },
        new ListItem() { Name = "80%", Value = 0.8 },
        new ListItem() { Name = "60%", Value = 0.6 },
        new ListItem() { Name = "40%", Value = 0.4 },
        new ListItem() { Name = "OFF", Value = 0.0 },
    };

    public ObservableCollection<ListItem> SensitivityListRA { get => _sensitivityListRA; set => _sensitivityListRA = value; }
    public Ref<double> SelectedRASensitivityId { get; } = new Ref<double>(1.0);

    /// <summary>
    /// Percent labels map to multipliers, so "140%" is 1.4; the DEC list below has the same five
    /// entries.
    /// </summary>
    private ObservableCollection<ListItem> _sensitivityListRA = new ObservableCollection<ListItem>()
    {
        new ListItem() { Name = "140%" , Value = 1.4 },
        new ListItem() { Name = "120%", Value = 1.2 },
        new ListItem() { Name = "100%", Value = 1.0 },
        new ListItem() { Name = "80%", Value = 0.8 },
        new ListItem() { Name = "60%", Value = 0.6 },
    };

    public ObservableCollection<ListItem> SensitivityListDEC { get => _sensitivityListDEC; set => _sensitivityListDEC = value; }
    public Ref<double> SelectedDECSensitivityId { get; } = new Ref<double>(1.0);

    private ObservableCollection<ListItem> _sensitivityListDEC = new ObservableCollection<ListItem>()
    {
        new ListItem() { Name = "140%" , Value = 1.4 },
        new ListItem() { Name = "120%", Value = 1.2 },
        new ListItem() { Name = "100%", Value = 1.0 },
        new ListItem() { Name = "80%", Value = 0.8 },
        new ListItem() { Name = "60%", Value = 0.6 },  
    };

    public Ref<bool> UseLastCalibrationEnabled { get; } = new Ref<bool>(false);
    public Ref<bool> LockGuidePositionEnabled { get; } = new Ref<bool>(false);
    public Ref<bool> ManualGuideEnabled { get; } = new Ref<bool>(false);
    public Ref<bool> StackEnabled { get; } = new Ref<bool>(false);

    /// <summary>
    /// Kept as text so the box can hold input that does not parse; ChangeFocalLength decides
    /// whether it reaches the settings.
    /// </summary>
    public Ref<string> FocalLengthStr { get; } = new Ref<string>("160");
    public Ref<string> FocalLengthLabelStr { get; } = new Ref<string>("");
    private ResourceDictionary _stringDictionary = new ResourceDictionary();

    public SettingViewModel()
    {
        // This constructor copies each value once.
        var instance = SingletonSettings.GetInstance();

        SelectedGuideThresholdId.Value = instance.GuideThreshold;
        SelectedBacklashCorrectionId.Value = instance.BacklashCorrection;
        SelectedRASensitivityId.Value = instance.SensitivityRA;
        SelectedDECSensitivityId.Value = instance.SensitivityDEC;

        FocalLengthStr.Value = instance.FocalLength.ToString();

        LockGuidePositionEnabled.Value = instance.IsLockGuidePosition;
        UseLastCalibrationEnabled.Value = instance.IsUseLastCalibration;
        ManualGuideEnabled.Value = instance.IsManualGuideEnabled;

        // 言語設定
        var language = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        if (language != "ja")
        {
            language = "en";
        }
        // Only Japanese gets its own string file; every other culture falls back to the English
        // resource, so the lookup in ChangeFocalLength always finds one of the two dictionaries.
        this._stringDictionary.Source = new Uri($"Resources/StringResource.{language}.xaml", UriKind.Relative);
    }

    /// <summary>
    /// [RelayCommand] generates a ChangedGuideThresholdCommand property from this method. Each of
    /// the four selection commands copies one Selected value into the shared settings without
    /// checking it against its list.
    /// </summary>
    [RelayCommand]
    private void ChangedGuideThreshold()
    {
        SingletonSettings.GetInstance().GuideThreshold = SelectedGuideThresholdId.Value;
    }

    [RelayCommand]
    private void ChangedBacklashCorrection()
    {
        SingletonSettings.GetInstance().BacklashCorrection = SelectedBacklashCorrectionId.Value;
    }

    [RelayCommand]
    private void ChangedRASensitivity()
    {
        SingletonSettings.GetInstance().SensitivityRA = SelectedRASensitivityId.Value;
    }

    [RelayCommand]
    private void ChangedDECSensitivity()
    {
        SingletonSettings.GetInstance().SensitivityDEC = SelectedDECSensitivityId.Value;
    }

    [RelayCommand]
    private void ChangeFocalLength()
    {
        var instance = SingletonSettings.GetInstance();

        // Example: "200" parses to 200 and is stored, while "0", "-5", "12.5" or "abc" fail this
        // test and leave FocalLength unchanged. Parsing uses the current culture.
        if (int.TryParse(FocalLengthStr.Value, out var focal) && focal > 0)
        {
            FocalLengthLabelStr.Value = string.Empty;
            instance.FocalLength = focal;
        }
        else
        {
            // The key is looked up in whichever string file the constructor chose, so it has to
            // exist in both.
            FocalLengthLabelStr.Value = (string)this._stringDictionary["Alert_Error_FocalLength"]!;
        }
    }

    /// <summary>
    /// Resets the box to the last accepted focal length and clears any error, which discards
    /// rejected text: after "abc" the box shows "160" again.
    /// </summary>
    public void InitFocalLength()
    {
        var instance = SingletonSettings.GetInstance();

        FocalLengthStr.Value = instance.FocalLength.ToString();
        FocalLengthLabelStr.Value = "";
    }

    /// <summary>
    /// Write-only. It may stay unset, because both callers use a null-conditional invoke.
    /// </summary>
    public Action ManualGuideEnableAction { set => this._manualGuideEnableAction = value; }

    /// <summary>
    /// Each Checked and Unchecked pair sets a constant rather than reading the bound Ref, so each
    /// command has to be tied to the matching checkbox event.
    /// </summary>
    [RelayCommand]
    private void CheckedUseLastCalibrationEnabled()
    {
        SingletonSettings.GetInstance().IsUseLastCalibration = true;
    }

    [RelayCommand]
    private void UncheckedUseLastCalibrationEnabled()
    {
        SingletonSettings.GetInstance().IsUseLastCalibration = false;
    }

    [RelayCommand]
    private void CheckedLockGuidePositionEnabled()
    {
        SingletonSettings.GetInstance().IsLockGuidePosition = true;
    }

    [RelayCommand]
    private void UncheckedLockGuidePositionEnabled()
    {
        SingletonSettings.GetInstance().IsLockGuidePosition = false;
    }

    [RelayCommand]
    private void CheckedManualGuideEnabled()
    {
        SingletonSettings.GetInstance().IsManualGuideEnabled = true;
        this._manualGuideEnableAction?.Invoke();
    }

    [RelayCommand]
    private void UncheckedManualGuideEnabled()
    {
        SingletonSettings.GetInstance().IsManualGuideEnabled = false;
        // Both directions call the same callback, so it has to read IsManualGuideEnabled to tell
        // on from off.
        this._manualGuideEnableAction?.Invoke();
    }

    /// <summary>
    /// This is the only call to Save in this class.
    /// </summary>
    [RelayCommand]
    private void WindowClosed()
    {
        SingletonSettings.GetInstance().Save();
    }
}
