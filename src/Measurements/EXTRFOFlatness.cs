/*
 * Adjusts and then verifies the RF output power flatness corrections of a source under test, using
 * a power sensor. The abstract base gets the DUT submodule and passes the framework's cal-array
 * hooks on to it. It also keeps an original and a working copy of each array opened for writing,
 * so cleanup can either write the working copies or restore the originals, depending on Status.
 * The flatness class reads the cal arrays during setup and then makes three passes over the
 * frequency table: 6 dB, 0 dB and bypass. Each pass measures a target level and folds the error
 * into the correction arrays in place, and StoreCal runs after the last pass. The verify class
 * reuses that setup and compares measured power with the set level at frequency midpoints, against
 * limits of ±0.3 dB.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.SlugUtils;
namespace Agilent.CalTest.Modules.EXTAdjustmentModule.Measurements
{
    /// <summary>
    /// Base for these measurements. It gets the DUT in UserAssemble and sends the framework's
    /// cal-array calls to it. OperationNumber works only if the concrete class carries a
    /// CalTestAlgorithmAttribute.
    /// </summary>
    public abstract class EXTMeasurementBase : TmrMeasurementModule
    {
        /// <summary>
        /// Comes from the first CalTestAlgorithmAttribute on the runtime type, inherited ones
        /// included. It stays null when there is none, and OperationNumber then cannot be read.
        /// </summary>
        private CalTestAlgorithmAttribute mCalTestAttribute;
        [Resource(ResourceKind.Submodule, "DUT")]
        protected IEXTSourceAdjustment mDut; 
        /// <summary>
        /// Copy of each array taken at its first GetCalArrayForReadWrite call. Cleanup writes it
        /// back when the run does not pass. WriteModifiedArrayToDut removes the entry once that
        /// array has been written.
        /// </summary>
        Dictionary<string, List<double>> mOriginalCalArrays = new Dictionary<string, List<double>>();
        /// <summary>
        /// The list most recently returned for each name opened for writing. Callers edit it in
        /// place, and cleanup writes it to the DUT when the status passes.
        /// </summary>
        Dictionary<string, List<double>> mModifiedCalArrays = new Dictionary<string, List<double>>();

        /// <summary>
        /// GetType() returns the concrete subclass, so the attribute lookup finds the attribute on
        /// the derived measurement rather than on this base.
        /// </summary>
        public EXTMeasurementBase(IContainer container)            : base(container)
        {
            // Check for the attribute on the implementing class 
            Object[] attrs = this.GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
            if (attrs.Length > 0)
            {
                mCalTestAttribute = (CalTestAlgorithmAttribute)attrs[0];
            }
        }


        public EXTMeasurementBase()
        {
            // Check for the attribute on the implementing class 
            Object[] attrs = this.GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
            if (attrs.Length > 0)
            {
                mCalTestAttribute = (CalTestAlgorithmAttribute)attrs[0];
            }
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The DUT is requested as ISlugAdjustment and then cast to IEXTSourceAdjustment. A DUT
            // that lacks the second interface therefore fails here with an invalid cast.
            mDut = (IEXTSourceAdjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ISlugAdjustment));
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        internal IEXTSourceAdjustment Dut
        {
            get { return mDut; }
        }

        public int OperationNumber
        {
            get { return mCalTestAttribute.OperationNumber; }
        }


        /// <summary>
        /// Returns the DUT's array and registers it for cleanup. Only the first call for a name
        /// makes an original copy. Reopening an array replaces the working list but keeps that
        /// first copy as the restore point.
        /// </summary>
        protected List<double> GetCalArrayForReadWrite(string calArrayName)
        {
            List<double> calArray = mDut.GetCalArray(calArrayName);
            if (!mModifiedCalArrays.ContainsKey(calArrayName))
            {
                mModifiedCalArrays.Add(calArrayName, calArray);
                // The copy goes through ToArray, so later edits to calArray do not reach the
                // restore copy.
                mOriginalCalArrays.Add(calArrayName, new List<double>(calArray.ToArray()));
            }
            else
            {
                mModifiedCalArrays[calArrayName] = calArray;
            }
            return calArray;
        }

        /// <summary>
        /// Read-only access. The list is not tracked, so cleanup neither writes nor restores it.
        /// </summary>
        protected List<double> GetCalArrayForRead(string calArrayName)
        {
            return mDut.GetCalArray(calArrayName);
        }

        private void WriteModifiedArraysToDut()
        {
            foreach (string key in mModifiedCalArrays.Keys)
            {
                mDut.WriteCalArray(key, mModifiedCalArrays[key]);
            }
        }

        private void WriteOriginalArraysToDut()
        {
            foreach (string key in mOriginalCalArrays.Keys)
            {
                mDut.WriteCalArray(key, mOriginalCalArrays[key]);
            }
        }

        /// <summary>
        /// When passStatus is true, this writes one array early and drops it from both
        /// dictionaries, so UserCleanup neither rewrites nor restores it. A second call for the
        /// same name then throws until the array is reopened with GetCalArrayForReadWrite. When
        /// passStatus is false, nothing is written, an error is logged, and the array is left for
        /// cleanup.
        /// </summary>
        protected void WriteModifiedArrayToDut(bool passStatus, string calArrayName)
        {
            if (passStatus)
            {
                if (mModifiedCalArrays.ContainsKey(calArrayName))
                {
                    mDut.WriteCalArray(calArrayName, mModifiedCalArrays[calArrayName]);
                    mModifiedCalArrays.Remove(calArrayName);
                    mOriginalCalArrays.Remove(calArrayName);
                }
                else
                {
                    throw new Exception(String.Format("Can't write '{0}' array because it was not read with write permissions or has already been stored and needs to be re-opened.", calArrayName));
                }
            }
            else
            {
                LoggingUtils.logErrorMessage("WriteModifiedArraysToDut", "Didn't write arrays because the adjustment will fail");
            }
        }

        /// <summary>
        /// Runs after the base cleanup. For Pass and for the value cast from 2, every array still
        /// tracked is written in its working form. For any other status the originals are written
        /// back, which undoes edits made through GetCalArrayForReadWrite.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            switch (this.Status)
            {
                case (PrimaryOutcome)2:
                case PrimaryOutcome.Pass:
                    WriteModifiedArraysToDut();
                    break;
                default:
                    WriteOriginalArraysToDut();
                    break;
            }
        }

        /// <summary>
        /// Framework hook that makes the DUT reload its cals.
        /// </summary>
        protected override void ApplyCalArrays()
        {
            mDut.RefreshCals();
        }

        /// <summary>
        /// Framework hook that persists the DUT's cals to EEPROM.
        /// </summary>
        protected override void PersistCalArrays()
        {
            mDut.StoreCalToEeprom();
        }

        protected override int GetCalArraySize(string arrayname)
        {
            return mDut.GetCalArraySize(arrayname);
        }

        /// <summary>
        /// This base does not offer resizing, so calls throw NotSupportedException.
        /// </summary>
        protected override void SetCalArraySize(string calArrayName, int size)
        {
            throw new NotSupportedException();
        }

        protected override List<double> GetCalArray(string calArrayName)
        {
            return mDut.GetCalArray(calArrayName);
        }

        protected override void WriteCalArray(string calArrayName, List<double> array)
        {
            mDut.WriteCalArray(calArrayName, array);
        }


    }

    /// <summary>
    /// Operation 100. Both constructors pass straight to the base, whose attribute lookup finds
    /// this attribute.
    /// </summary>
    [CalTestAlgorithmAttribute(100, "EXT RFO Flatness Adjustment", default(OperationTypeEnum), default(OperationRecoverTypeEnum))]
    public class EXTRFOFlatness : EXTMeasurementBase
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="EXTRFOFlatness"/> class.
        /// </summary>
        public EXTRFOFlatness(IContainer container)
            : base(container)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EXTRFOFlatness"/> class.
        /// </summary>
        public EXTRFOFlatness()
        {
        }

        [Resource(ResourceKind.Submodule, "LF")]
        IPowerSensor mLFSensor;
        /// <summary>
        /// Filled by the PowerSensor getter on first access. UserSetup and calPower use this field
        /// directly, so PowerSensor must have been read first; UserAssemble does that.
        /// </summary>
        protected IPowerSensor mPowerSensor;

        string mTestName = "Power Flatness";
        /// <summary>
        /// Chooses which 6 dB and attenuator flatness arrays FindMidVPower and UserRun use. In
        /// FindMidVPower, any value other than RFO or RF1 falls through to the RF2 arrays.
        /// </summary>
        protected RFPATH mPort = RFPATH.RFO;

        /// <summary>
        /// Frequencies in MHz, one per cal index. Every other array here uses the same freqIndex.
        /// </summary>
        protected List<double> mFreqIndexArray;
        protected List<double> mRFO6DBFlatness;
        /// <summary>
        /// The outer index picks the attenuator row. Row 0 is adjusted in the bypass pass and row 1
        /// in the 0 dB pass.
        /// </summary>
        protected List<List<double>> mRFOAttenFlatness;
        protected List<double> mRF16DBFlatness;
        protected List<List<double>> mRF1AttenFlatness;
        protected List<double> mRF26DBFlatness;
        protected List<List<double>> mRF2AttenFlatness;
        protected List<double> mMidVpowerArray;
        protected List<List<double>> mAttenFlatnessArray;
        /// <summary>
        /// Holds the error measured at each index in the 6 dB pass, which the 0 dB and bypass
        /// passes subtract. It is zero-filled in UserSetup, so every index is valid even where the
        /// 6 dB pass skipped a frequency.
        /// </summary>
        protected List<double> sixdBCorrectionArray;

        protected SlugNames mNames;

        /// <summary>
        /// Gets the "LF" submodule once and caches it. The verify subclass overrides this to get
        /// "LF_Verify" into the same field.
        /// </summary>
        public virtual IPowerSensor PowerSensor
        {
            get
            {
                if (mPowerSensor == null)
                {
                    mPowerSensor = (IPowerSensor)this.SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor), true);
                }
                return mPowerSensor;
            }
        }




        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Reading PowerSensor here is what fills mPowerSensor before UserSetup uses the field.
            PowerSensor.Reset();
        }


        protected override void UserSetup()
        {
            //  Custom setup code should go here. This method should use only local resources 
            //(for example, resources that were not passed in to this submdoule). Use this 
            //method for any setup code that you would like to have executed before 
            //this submodule RUNS - but after the submodule ASSESMBLE method has been called 
            // for EVERY submodule in the chain.
            base.UserSetup();
            // mNames must be set before getCal, which looks up every array name through it.
            mNames = SlugUtilities.GetNames(mDut);

            mDut.Reset();
            mDut.RFState = true;
            // getCal must run before the zero-fill below, because the fill length comes from
            // mFreqIndexArray.
            getCal();
            mPowerSensor.Reset();
            PowerSensor.TriggerMode = "WithDelay";
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1;
            // Status starts at Pass so that calPower can only lower it to Fail; UserRun returns
            // whatever is left.
            this.Status = PrimaryOutcome.Pass;
            sixdBCorrectionArray = new List<double>();
            for (int i = 0; i < mFreqIndexArray.Count; i ++){
                sixdBCorrectionArray.Add(0.0);
            }
        }

        /// <summary>
        /// Binds the fields to the DUT's lists. The 1-D arrays come through GetCalArrayForRead, so
        /// the base cleanup does not track them, and they reach the DUT only through StoreCal.
        /// </summary>
        protected virtual void getCal()
        {
            mRFO6DBFlatness = GetCalArrayForRead(mNames.RFO6DBSystemFlatnessArrayName);
            mRFOAttenFlatness = mDut.GetTwoDimCalArray(mNames.RFOAttenSystemFlatnessArrayName);
            mRF16DBFlatness = GetCalArrayForRead(mNames.RF16DBSystemFlatnessArrayName);
            mRF1AttenFlatness = mDut.GetTwoDimCalArray(mNames.RF1AttenSystemFlatnessArrayName);
            mRF26DBFlatness = GetCalArrayForRead(mNames.RF26DBSystemFlatnessArrayName);
            mRF2AttenFlatness = mDut.GetTwoDimCalArray(mNames.RF2AttenSystemFlatnessArrayName);
            mFreqIndexArray = GetCalArrayForRead(mNames.FrequencyIndexArrayName);
            mAttenFlatnessArray = mDut.GetTwoDimCalArray(mNames.AttenFlatnessArrayName);
            mMidVpowerArray = GetCalArrayForRead(mNames.NomVernierPowerArrayName);


        }
        /// <summary>
        /// Writes and stores only the two RFO arrays, and only when no pass has set Fail. A single
        /// correction that jumped more than 2 dB therefore blocks every RFO update here.
        /// </summary>
        protected virtual void StoreCal()
        {
            if (Status == PrimaryOutcome.Pass)
            {
                mDut.WriteCalArray(mNames.RFOAttenSystemFlatnessArrayName, mRFOAttenFlatness);
                mDut.WriteCalArray(mNames.RFO6DBSystemFlatnessArrayName, mRFO6DBFlatness);

                //save the changes to eeprom
                mDut.StoreCal(mDut.CalArrayField(mNames.RFOAttenSystemFlatnessArrayName));
                mDut.StoreCal(mDut.CalArrayField(mNames.RFO6DBSystemFlatnessArrayName));
            }
        }

        /// <summary>
        /// Computes the target amplitude for a step: the nominal vernier power, minus the step
        /// size, minus the attenuator DAC flatness for that step, minus the port's 6 dB flatness
        /// (which is stored scaled by 1000). Example: midV -10, attendB 6, row 4 value 0.2 and a 6
        /// dB entry of 300 give -10 - (6 + 0.2) - 0.3 = -16.5. With the same values, bypass (-1)
        /// gives -10 - 0 - 0.3 = -10.3.
        /// </summary>
        public double FindMidVPower(int freqIndex, int attendB)
        {
            double midV, AttenM2, MidVPower;
            double flatnessFreqIndex;
            // The 6 dB list read here is the same list calPower edits in place during the first
            // pass. Later passes therefore build their targets from the updated 6 dB corrections.
            if (mPort == RFPATH.RFO)
                flatnessFreqIndex = mRFO6DBFlatness[freqIndex];
            else if (mPort == RFPATH.RF1)
                flatnessFreqIndex = mRF16DBFlatness[freqIndex];
            else
                flatnessFreqIndex = mRF26DBFlatness[freqIndex];
            flatnessFreqIndex = flatnessFreqIndex / 1000;
            if (attendB == 6)
            {
                AttenM2 = mAttenFlatnessArray[4][freqIndex];//atten dac 6dB
            }
            else if (attendB == 4)
            {
                AttenM2 = mAttenFlatnessArray[3][freqIndex];//atten dac 4dB
            }
            else if (attendB == 2)
            {
                AttenM2 = mAttenFlatnessArray[2][freqIndex];//atten dac 2dB
            }
            else if (attendB == 0)
            {
                AttenM2 = mAttenFlatnessArray[1][freqIndex];//atten dac 0dB
            }
            else
                AttenM2 = 0;
            midV = mMidVpowerArray[freqIndex];

            // Math.Max keeps a negative step code from raising the target.
            MidVPower = midV - (Math.Max(0, attendB) + AttenM2) - flatnessFreqIndex;

            return MidVPower;
        }

        /// <summary>
        /// Selects the port and confirms power reaches the sensor. It then runs the three passes in
        /// a fixed order and hands the result to StoreCal.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            mDut.SelectRfioPath(mPort);

            CheckHookup();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("******* Port = {0} *********", mPort.ToString()));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("--Atten Step = 6 --"));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, "FREQ(MHz)\tAmpl(dBm)\tMeasPower\tDelta\tnewCorrection");
            // The 6 dB pass must come before the 0 dB and bypass passes because they read
            // sixdBCorrectionArray.
            for (int freqIndex = 0; freqIndex < mFreqIndexArray.Count; freqIndex++)
            {
                // An index is adjusted only when its frequency lies within the DUT's range and
                // differs from the previous one. For example, frequencies 10, 10, 50 adjust
                // indexes 0 and 2, and index 1 keeps its stored value.
                if (mFreqIndexArray[freqIndex] >= mDut.MinFrequency_MHz && mFreqIndexArray[freqIndex] <= mDut.MaxFrequency_MHz && (freqIndex == 0 || mFreqIndexArray[freqIndex] != mFreqIndexArray[freqIndex - 1]))//Only do cal if frequency is greater or equal to min Freq and if it's not the same as the previous frequency
                {
                    if (mPort == RFPATH.RFO)
                        calPower(freqIndex, mRFO6DBFlatness, 6);
                    else if (mPort == RFPATH.RF1)
                        calPower(freqIndex, mRF16DBFlatness, 6);
                    else if (mPort == RFPATH.RF2)
                        calPower(freqIndex, mRF26DBFlatness, 6);
                }
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("--Atten Step = 0 --"));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, "FREQ(MHz)\tAmpl(dBm)\tMeasPower\tDelta\tnewCorrection");
            for (int freqIndex = 0; freqIndex < mFreqIndexArray.Count; freqIndex++)
            {
                // Uses the same index filter as the 6 dB pass, so each index adjusted here already
                // has its sixdB entry. This pass edits row 1 of the port's attenuator flatness.
                if (mFreqIndexArray[freqIndex] >= mDut.MinFrequency_MHz && mFreqIndexArray[freqIndex] <= mDut.MaxFrequency_MHz && (freqIndex == 0 || mFreqIndexArray[freqIndex] != mFreqIndexArray[freqIndex - 1]))//Only do cal if frequency is greater or equal to min Freq
                {
                    if (mPort == RFPATH.RFO)
                        calPower(freqIndex, mRFOAttenFlatness[1], 0);
                    else if (mPort == RFPATH.RF1)
                        calPower(freqIndex, mRF1AttenFlatness[1], 0);
                    else if (mPort == RFPATH.RF2)
                        calPower(freqIndex, mRF2AttenFlatness[1], 0);
                }
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("--Atten Step = Bypass --"));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, "FREQ(MHz)\tAmpl(dBm)\tMeasPower\tDelta\tnewCorrection");
            for (int freqIndex = 0; freqIndex < mFreqIndexArray.Count; freqIndex++)
            {
                // Uses row 0 with step code -1, so the target has neither a step nor a DAC term.
                if (mFreqIndexArray[freqIndex] >= mDut.MinFrequency_MHz && mFreqIndexArray[freqIndex] <= mDut.MaxFrequency_MHz && (freqIndex == 0 || mFreqIndexArray[freqIndex] != mFreqIndexArray[freqIndex - 1]))//Only do cal if frequency is greater or equal to min Freq
                {
                    if (mPort == RFPATH.RFO)
                        calPower(freqIndex, mRFOAttenFlatness[0], -1);
                    else if (mPort == RFPATH.RF1)
                        calPower(freqIndex, mRF1AttenFlatness[0], -1);
                    else if (mPort == RFPATH.RF2)
                        calPower(freqIndex, mRF2AttenFlatness[0], -1);
                }
            }
            // StoreCal checks Status itself to decide whether anything is written.
            StoreCal();
           
            return Status;

        }

        /// <summary>
        /// Sets the DUT and sensor to the index's frequency and target level, measures, and turns
        /// the shortfall into a new correction. The correction is written ×1000 through
        /// MiscUtils.pround into attenFlatness, which is the live cal list. Example: target -16.5
        /// and measured -16.8 give diff 0.3, so a stored 500 becomes 0.8 and 0.3 is recorded.
        /// Later, in the 0 dB pass, a stored 200 with diff 0.4 becomes 0.2 + 0.4 - 0.3 = 0.3.
        /// </summary>
        private void calPower(int freqIndex, List<double> attenFlatness, int attendB)
        {
            double diff;
            double correction;
            double MidVPower;
            double freq;
            
            MidVPower = FindMidVPower(freqIndex, attendB);
            freq = mFreqIndexArray[freqIndex];
            mDut.Frequency_MHz = freq;
            mDut.Amplitude_dBm = MidVPower;
            mPowerSensor.Frequency_MHz = freq;

            correction = attenFlatness[freqIndex] / 1000;
            double measPower;
            measPower = mPowerSensor.MeasPower();
            diff = MidVPower - measPower;

            double newCorrection;
            if (attendB == 6)
            {
                newCorrection = correction + diff;
                // Recorded before the 2 dB check below, so even a failing 6 dB index still offsets
                // the later passes.
                sixdBCorrectionArray[freqIndex] = diff;
            }
            else
            {
                newCorrection = correction + diff - sixdBCorrectionArray[freqIndex];
            }
            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("{0}\t{1}\t{2}\t{3}\t{4}", freq, MidVPower, measPower, diff, newCorrection));
            // A change of more than 2 dB at any index marks the whole run Fail and leaves that
            // entry unchanged. The loops carry on, so the remaining indexes are still measured and
            // logged.
            if (Math.Abs(newCorrection - correction) > 2)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorDefault, "Correction has changed by more than 2 dB ...FAIL");
                Status = PrimaryOutcome.Fail;
            }
            else
            {
                attenFlatness[freqIndex] = MiscUtils.pround(newCorrection * 1000, 0);
            }

        }

        /// <summary>
        /// Sanity check at 1000 MHz and 0 dBm. A reading below -20 dBm aborts with an exception
        /// rather than setting a Fail status.
        /// </summary>
        protected void CheckHookup()
        {
            mDut.Frequency_MHz = 1000;
            mDut.Amplitude_dBm = 0;
            double measPower;
            measPower = mPowerSensor.MeasPower();
            if (measPower < -20)
                throw new Exception("No Power Out on RF Port!    ....FAIL.");
        }

    }

    /// <summary>
    /// Operation 101. Reuses the flatness setup, getCal and FindMidVPower, but replaces the run
    /// with checks of measured power against set power.
    /// </summary>
    [CalTestAlgorithmAttribute(101, "EXT RFO Power Accuracy Verify", default(OperationTypeEnum), default(OperationRecoverTypeEnum))]
    class EXTRFOPowerVerify : EXTRFOFlatness
    {

        public double mMeasPower;
        /// <summary>
        /// Level for the first verify loop; both constructors set it to 0 dBm.
        /// </summary>
        public double mVerifyLevel;
        public EXTRFOPowerVerify(IContainer container)
            : base(container)
        {
            mPort = RFPATH.RFO;
            mVerifyLevel = 0;
        }


        public EXTRFOPowerVerify()
        {
            mPort = RFPATH.RFO;
            mVerifyLevel = 0;
        }

        /// <summary>
        /// Caches a sensor the same way as the base getter, but from the "LF_Verify" submodule. The
        /// base UserAssemble reads this override, so mPowerSensor holds this sensor.
        /// </summary>
        [Resource(ResourceKind.Submodule, "LF_Verify")]
        public override IPowerSensor PowerSensor
        {
            get
            {
                if (mPowerSensor == null)
                {
                    mPowerSensor = (IPowerSensor)this.SubmoduleService.GetSubmodule(this, "LF_Verify", typeof(IPowerSensor), true);
                }
                return mPowerSensor;
            }
        }

        /// <summary>
        /// The first loop checks at the fixed mVerifyLevel, and the second checks at the step-2
        /// target from FindMidVPower. Each result goes to UpdateFrequencyIndexedResult with limits
        /// of 0.3 and -0.3 dB.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {

            double powerError;
            double freq_Mhz;
            mDut.SelectRfioPath(mPort);

            CheckHookup();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("Freq(MHz)\tSet Power(dBm)\tPower Error\tLower Limit\tUpper Limit"));
            // Steps by two and uses the midpoint of each pair. With an odd count, the last entry
            // has no pair and is checked at its own frequency.
            for (int freqIndex = 0; freqIndex < mFreqIndexArray.Count; freqIndex += 2)
            {
                // Only the even index is filtered, so an odd index equal to its predecessor is
                // still averaged in as the pair partner.
                if (mFreqIndexArray[freqIndex] >= mDut.MinFrequency_MHz && mFreqIndexArray[freqIndex] <= mDut.MaxFrequency_MHz && (freqIndex == 0 || mFreqIndexArray[freqIndex] != mFreqIndexArray[freqIndex - 1]))//Only do cal if frequency is greater or equal to min Freq
                {
                    // Takes the midpoint of this frequency and the next, caps it at the DUT
                    // maximum, then rounds it with MiscUtils.pround. Example: 100 and 300 MHz give
                    // 200 MHz.
                    freq_Mhz = MiscUtils.pround(Math.Min((mFreqIndexArray[Math.Min(freqIndex + 1, mFreqIndexArray.Count - 1)] + mFreqIndexArray[freqIndex]) / 2, mDut.MaxFrequency_MHz), -3);
                    powerError = verifyPower(freq_Mhz, mVerifyLevel);
                    UpdateFrequencyIndexedResult(String.Format("Accuracy at {0} dBm", mVerifyLevel), freq_Mhz, powerError, "dB", 0.3, -0.3);
                }

            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("\nFreq(MHz)\tSet Power(dBm)\tPower Error\tLower Limit\tUpper Limit"));
            for (int freqIndex = 0; freqIndex < mFreqIndexArray.Count; freqIndex += 2)
            {
                if (mFreqIndexArray[freqIndex] >= mDut.MinFrequency_MHz && mFreqIndexArray[freqIndex] <= mDut.MaxFrequency_MHz && (freqIndex == 0 || mFreqIndexArray[freqIndex] != mFreqIndexArray[freqIndex - 1]))//Only do cal if frequency is greater or equal to min Freq
                {
                    freq_Mhz = MiscUtils.pround(Math.Min((mFreqIndexArray[Math.Min(freqIndex + 1, mFreqIndexArray.Count - 1)] + mFreqIndexArray[freqIndex]) / 2, mDut.MaxFrequency_MHz), -3);
                    // The level comes from FindMidVPower at the even index, using the DAC 2 dB
                    // row, but the tone is set at the midpoint frequency. The level is computed
                    // again for the result label.
                    powerError = verifyPower(freq_Mhz, FindMidVPower(freqIndex, 2));
                    UpdateFrequencyIndexedResult(String.Format("Accuracy at {0} dBm", FindMidVPower(freqIndex, 2)), freq_Mhz, powerError, "dB", 0.3, -0.3);
                }

            }
            

            return Status;

        }

        /// <summary>
        /// Logs one row and sets Fail when powerError falls outside ±0.3 dB.
        /// </summary>
        private void Compare2Spec
            (double freq_Mhz,
            double amplitude,
            double powerError)
        {
            double hiLimit = 0.3;
            double lowLimit = -0.3;
        

            if (powerError > hiLimit || powerError < lowLimit)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("{0}\t\t{1}\t\t{2}\t{3}\t{4}\tFAIL", freq_Mhz, amplitude, powerError, lowLimit, hiLimit));
                Status = PrimaryOutcome.Fail;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Monologue, String.Format("{0}\t\t{1}\t\t{2}\t{3}\t{4}", freq_Mhz, amplitude, powerError, lowLimit, hiLimit));
            }

        }

        /// <summary>
        /// Sets the DUT and sensor to the frequency, sets the level, and returns the measured power
        /// minus the set level, rounded with pround. A positive result means the output is above
        /// the setting, and mMeasPower keeps the last reading.
        /// </summary>
        private double verifyPower(double freq_Mhz, double amplitude)
        {
            mDut.Frequency_MHz = freq_Mhz;
            mDut.Amplitude_dBm = amplitude;
            mPowerSensor.Frequency_MHz = freq_Mhz;

            mMeasPower = mPowerSensor.MeasPower();

            return MiscUtils.pround(mMeasPower - amplitude, -3);

        }

        /// <summary>
        /// Binds the same fields from the same names as the base getCal.
        /// </summary>
        protected override void getCal()
        {
            mRFO6DBFlatness = GetCalArrayForRead(mNames.RFO6DBSystemFlatnessArrayName);
            mRFOAttenFlatness = mDut.GetTwoDimCalArray(mNames.RFOAttenSystemFlatnessArrayName);
            mRF16DBFlatness = GetCalArrayForRead(mNames.RF16DBSystemFlatnessArrayName);
            mRF1AttenFlatness = mDut.GetTwoDimCalArray(mNames.RF1AttenSystemFlatnessArrayName);
            mRF26DBFlatness = GetCalArrayForRead(mNames.RF26DBSystemFlatnessArrayName);
            mRF2AttenFlatness = mDut.GetTwoDimCalArray(mNames.RF2AttenSystemFlatnessArrayName);
            mFreqIndexArray = GetCalArrayForRead(mNames.FrequencyIndexArrayName);
            mAttenFlatnessArray = mDut.GetTwoDimCalArray(mNames.AttenFlatnessArrayName);
            mMidVpowerArray = GetCalArrayForRead(mNames.NomVernierPowerArrayName);
        }
    }
}
