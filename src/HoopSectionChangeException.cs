/*
 * Carries the state of a hoop section change out of the code that throws it. The THoopCode
 * constructor reports that a change is still required and leaves HoopSectionChangeDone false. The
 * bool constructor reports a completed change and whether a real hoop move occurred. A static
 * flag, shared by all instances, is exposed through ResetMainDriveForHoopSectionChange.
 */
using System;
using OptimaCommands;

namespace EcOnPc
{
    [Serializable()]
    public class HoopSectionChangeException : ApplicationException
    {
        public HoopSectionChangeException(THoopCode hoopCode) : base ("Hoop Section Must Changed")
        {
            this.hoopCode = hoopCode;
        }

        public HoopSectionChangeException(bool realHoopMoveDone) : base ("Hoop Section Change Done")
        {
            hoopSectionChangeDone = true;
            this.realHoopMoveDone = realHoopMoveDone;
        }

        /// <summary>
        /// Static, so the value outlives any single exception and stays set until some code assigns
        /// it again.
        /// </summary>
        static bool resetMainDriveForHoopSectionChange;

        bool realHoopMoveDone;
        bool hoopSectionChangeDone = false;

        THoopCode hoopCode = THoopCode.hcUndef;

        public static bool ResetMainDriveForHoopSectionChange
        {
            get
            {
                return resetMainDriveForHoopSectionChange;
            }
            set
            {
                resetMainDriveForHoopSectionChange = value;
            }
        }

        public bool RealHoopMoveDone
        {
            get
            {
                return realHoopMoveDone;
            }
        }

        public bool HoopSectionChangeDone
        {
            get
            {
                return hoopSectionChangeDone;
            }
        }

        public THoopCode HoopCode
        {
            get
            {
                return hoopCode;
            }
        }

    }
}
