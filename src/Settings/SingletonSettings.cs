/*
 * Holds one process-wide settings object that other code reads and writes through public fields.
 * The instance is built on first use of the type and loads its persisted fields from the
 * application's Properties.Settings store. Save copies the same fields back and writes the store.
 * AppTheme, GuideRate, the manual-guide flag and the two status flags are neither loaded nor
 * saved, so each run starts them at their field defaults.
 */
using MaterialDesignThemes.Wpf;
using System.Security.Permissions;
using EvmeVo.Properties;
using EvmeVo.Consts;

namespace EvmeVo.Settings;

public sealed class SingletonSettings
{
    public BaseTheme AppTheme = BaseTheme.Dark;
    public int FocalLength = 160;
    public double GuideRate = Const.SIDEREAL_TRACKING_RATE;
    public double GuideThreshold = 1;
    public double BacklashCorrection = 0.8;
    public double SensitivityRA = 1.0;
    public double SensitivityDEC = 1.0;
    public bool IsManualGuideEnabled = false;
    public bool IsLockGuidePosition = false;
    public bool IsUseLastCalibration = false;

    public bool IsStackEnabledAtPlatesolve = false;
    public bool IsPolarAssisting = false; // 軸補正を目視している状態

    /// <summary>
    /// The runtime runs this static initializer once before first use, so GetInstance needs no
    /// lock.
    /// </summary>
    private static SingletonSettings _instance = new SingletonSettings();

    private SingletonSettings()
    {
        var settings = EvmeVo.Properties.Settings.Default;
        FocalLength = settings.FocalLength;
        GuideThreshold = settings.GuideThreshold;
        BacklashCorrection = settings.BacklashCorrection;
        SensitivityRA = settings.SensitivityRA;
        SensitivityDEC = settings.SensitivityDEC;
        IsLockGuidePosition = settings.IsLockGuidePosition;
        IsUseLastCalibration = settings.IsUseLastCalibration;
    }

    public static SingletonSettings GetInstance()
    {
        return _instance;
    }

    public void Save()
    {
        var settings = EvmeVo.Properties.Settings.Default;
        settings.FocalLength = FocalLength;
        settings.GuideThreshold = GuideThreshold;
        settings.BacklashCorrection = BacklashCorrection;
        settings.SensitivityDEC = SensitivityDEC;
        settings.SensitivityRA = SensitivityRA;
        settings.IsLockGuidePosition = IsLockGuidePosition;
        settings.IsUseLastCalibration = IsUseLastCalibration;
        settings.Save();
    }
}
