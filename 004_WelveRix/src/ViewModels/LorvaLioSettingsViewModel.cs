/*
 * Holds user-editable values for two wizards: the zero cut-fill range, and the calibration X, Y
 * and Z offsets with their nudge increment. Each value is a double behind a property whose setter
 * goes through setValue. The backing fields are marked Obsolete, so any direct use of them is
 * flagged and code goes through the properties.
 */
using System;
using static NGettext.Wpf.Translation;
using WelveRix.Helpers;
using static CommonLib.Telemetry;
using CommonLib.HelperCode;
using WelveRix.Models;
using ImportExportLib.TCISaveFormat;

namespace WelveRix.ViewModels
{
    public class LorvaLioSettingsViewModel : LorvaLioWizardBaseViewModel
    {
        #region Zero Cut Fill Wizard
        /// <summary>
        /// All values start at 0 until they are set; no defaults or range checks are applied here.
        /// </summary>
        [Obsolete("Backer property, do not use")]
        private double _zeroCutFillRangeZeroRange;
        public double ZeroCutFillRangeZeroRange { get => _zeroCutFillRangeZeroRange; set => setValue(ref _zeroCutFillRangeZeroRange, value); }

        #endregion Zero Cut Fill Wizard
        #region Calibration Wizard
        [Obsolete("Backer property, do not use")]
        private double _yOffset;
        [Obsolete("Backer property, do not use")]
        private double _xOffset;
        [Obsolete("Backer property, do not use")]
        private double _zOffset;
        [Obsolete("Backer property, do not use")]
        private double _nudgeIncrement;

        public double YOffset { get => _yOffset; set => setValue(ref _yOffset, value); }
        public double XOffset { get => _xOffset; set => setValue(ref _xOffset, value); }
        public double ZOffset { get => _zOffset; set => setValue(ref _zOffset, value); }
        public double NudgeIncrement { get => _nudgeIncrement; set => setValue(ref _nudgeIncrement, value); }

        /// <summary>
        /// The offsets as the project keeps them: its X and Y offsets and its zero offset, whose negative is the
        /// height offset (the project hands them on to the GPS as it does in SyncGPSConfig).
        /// </summary>
        public void ReadCalibration(LorvaLioProjectVariablesV2_JustWhatsSerialised project)
        {
            XOffset = project.XOffset;
            YOffset = project.YOffset;
            ZOffset = project.IsZeroSet ? -project.GPSZeroOffset : 0;
        }

        /// <summary>
        /// Apply: the offsets go where the project keeps them, so they are saved and opened with it; an unset zero
        /// stays unset while the height offset is 0.
        /// </summary>
        public void ApplyCalibration(LorvaLioProjectVariablesV2_JustWhatsSerialised project)
        {
            project.XOffset = XOffset;
            project.YOffset = YOffset;
            if (project.IsZeroSet || ZOffset != 0)
                project.GPSZeroOffset = -ZOffset;
            CommonLib.Comms.GPSManager.Config.ZOffset = ZOffset;
        }


        #endregion Calibration Wizard
        public LorvaLioSettingsViewModel() : base()
        {

        }
    }
}
