using System;
using System.Drawing;
using OptimaCommands;

namespace EcOnPc
{
   /// <summary>
   /// Class representing the PositionManager
   /// </summary>
   public class PositionManager
   {
      // This Position Manager
      //  - manages the internal absolute position of the current hoop
      //  - checks the outline of the design to fit into the hoop, if a design is positioned
      //  - manages the start of the embroidery in case of restart

      #region Private status flags

      enum PositionManagerStatus : int
      {
         pmsIdle,
         pmsHoopSectionChangeRunning,
         pmsProceedAfterMegaHoopSectionChange,
         pmsEmbroideringAfterHoopSectionChange
      }

      private const int loadCounterMax = 4;
      private static THoopCode[] hoopCodeHistory = new THoopCode[loadCounterMax];

      /// <summary>
      /// Status cycle: Idle, then HoopSectionChangeRunning when a section change exception is
      /// thrown, then ProceedAfterMegaHoopSectionChange after ProcessMegaHoopSectionChange, then
      /// EmbroideringAfterHoopSectionChange on the first read of ProceedAfterMegaHoopSectionChange,
      /// then Idle on the read of EmbroideringAfterHoopSectionChange.
      /// </summary>
      private static PositionManagerStatus positionManagerStatus;

      #endregion

      #region Member-Variablen

      /// <summary>
      /// Start color
      /// </summary>
      private static uint mStartColorIndex;

      /// <summary>
      /// Start stitch
      /// </summary>
      private static uint mStartStitchIndex;

      /// <summary>
      /// Offset from hoop cinter to design center
      /// </summary>
      private static Coordinate designOffsetFromHoopCenter;

      /// <summary>
      /// internal link to the mainscreen (needed for megahoop handling)
      /// </summary>
      private static MainScreen mMainScreen;

      /// <summary>
      /// we need an additional property to handle megahoop prior to embrodery
      /// only positions that are 'available'
      /// </summary>
      private static int loadCurrentHoopCodeCounter;

      /// <summary>
      /// backup position of embroidery before changing embroidery area from low to high
      /// </summary>
      private static Coordinate positionBeforeRelocation;

      /// <summary>
      /// backup hoopcode of position before changing embroidery area from low to high
      /// </summary>
      private static THoopCode hoopCodeBeforeRelocation;

      /// <summary>
      /// holding the next hoopCode to be attached
      /// </summary>
      private static THoopCode nextHoopCode;

      /// <summary>
      /// offset of the stitch at which the embroidery restarts after a megaHoop section change
      /// </summary>
      private static Coordinate mOffsetAfterHoopSectionChange = new Coordinate();

      /// <summary>
      /// position the embroidery should restart at
      /// </summary>
      private static Coordinate mTargetCoordinate = new Coordinate();

      #endregion

      #region Members
      //===========================================================================

      /// <summary>
      /// Start color - getter only
      /// </summary>
      static public uint StartColorIndex
      {
         get { return mStartColorIndex; }
      }

      /// <summary>
      /// Start stitch - getter only
      /// </summary>
      static public uint StartStitchIndex
      {
         get { return mStartStitchIndex; }
      }

      /// <summary>
      /// Offset from hoop cinter to design center
      /// </summary>
      static public Coordinate DesignOffsetFromHoopCenter
      {
         get { return designOffsetFromHoopCenter; }
         set { designOffsetFromHoopCenter = value; }
      }

      /// <summary>
      /// a megaHoop section change is currently running
      /// </summary>
      static public bool MegaHoopSectionChangeIsRunning
      {
         get { return positionManagerStatus == PositionManagerStatus.pmsHoopSectionChangeRunning; }
      }

      static public bool MegaHoopSectionChangeIsIdle
      {
         get { return positionManagerStatus == PositionManagerStatus.pmsIdle; }
      }

      /// <summary>
      /// should the function after the change of the megahoop region be executed?
      /// </summary>
      static public bool ProceedAfterMegaHoopSectionChange
      {
         get
         {
            // Reading this property advances the status, so only the first read after a section
            // change returns true.
            if (positionManagerStatus == PositionManagerStatus.pmsProceedAfterMegaHoopSectionChange)
            {
               positionManagerStatus = PositionManagerStatus.pmsEmbroideringAfterHoopSectionChange;
               return true;
            }

            return false;

         }
      }

      /// <summary>
      /// is the embroidering process to be retake after a rehooping process?
      /// </summary>
      static public bool EmbroideringAfterHoopSectionChange
      {
         get
         {
            // when calling 'EmbroideringAfterHoopSectionChange' only!!

            bool nextActionIsInterActiveMegaHoopChange = ProceedAfterMegaHoopSectionChange;
            // The value is thrown away; the read above runs only to advance the status, so one
            // read of this property can step from Proceed straight to Idle and return true.
            nextActionIsInterActiveMegaHoopChange = false;

            if (positionManagerStatus == PositionManagerStatus.pmsEmbroideringAfterHoopSectionChange)
            {
               positionManagerStatus = PositionManagerStatus.pmsIdle;
               nextActionIsInterActiveMegaHoopChange = true;
            }
            return nextActionIsInterActiveMegaHoopChange;
         }
      }

      #endregion

      #region MegaHoop handling

      //---------------------------------------------------------------------------------

      /// <summary>
      /// GetHoopSectionOffset
      /// function to return the y offset of the current megahoop section
      /// = position of any mega hoop section relative to the 'middle' MegaHoop (cassa 6)
      /// </summary>
      static public int GetHoopSectionOffset(THoopCode currentCode, THoopCode nextCode)
      {
         MegaHoop.Section currentSection = MegaHoop.GetMegaHoopSection(currentCode);

         if (currentSection == MegaHoop.Section.sNoSection)
         {
            return 0;
         }

         MegaHoop.Section nextSection = MegaHoop.GetMegaHoopSection(nextCode);

         if (nextSection == MegaHoop.Section.sNoSection)
         {
            return 0;
         }

         // 800 units per section step. Example: section values 3 and 1 give 1600; if either code
         // is not a MegaHoop section the result is 0.
         return 800 * ((int)currentSection - (int)nextSection);
      }

      /// <summary>
      /// handling of mega hoop section change - read position
      /// </summary>
      static public Coordinate PositionBeforeRelocation
      {
         get { return positionBeforeRelocation; }
         set { positionBeforeRelocation = value; }
      }

      /// <summary>
      /// handling of mega hoop section change - read position 
      /// </summary>
      static public THoopCode HoopCodeBeforeRelocation
      {
         get { return hoopCodeBeforeRelocation; }
         set { hoopCodeBeforeRelocation = value; }
      }

      /// <summary>
      /// handling of mega hoop section change - get from EC
      /// </summary>
      static public THoopCode GetValidMegaHoopCode()
      {
         // Cycles lower, middle, upper, lower; any other code, including hcUndef, gives the middle
         // section.
         switch (nextHoopCode)
         {
            case THoopCode.hcMegaHoopLower:
               return THoopCode.hcMegaHoopMiddle;

            case THoopCode.hcMegaHoopMiddle:
               return THoopCode.hcMegaHoopUpper;

            case THoopCode.hcMegaHoopUpper:
               return THoopCode.hcMegaHoopLower;

            default:
               return THoopCode.hcMegaHoopMiddle;
         }
      }
      #endregion

      #region Methods for Public Access
      //===========================================================================

      /// <summary>
      /// Constructor
      /// </summary>
      public PositionManager(MainScreen mainScreen)
      {
         // The fields are static, so each new instance replaces the main screen used by all static
         // methods.
         mMainScreen = mainScreen;
      }

      /// <summary>
      /// Sets the start color and stitch index
      /// </summary>
      /// <param name="colorIndex">Color index</param>
      /// <param name="stitchIndex">Stitch index</param>
      public static void SetStartStitch(uint colorIndex, uint stitchIndex)
      {
         mStartColorIndex = colorIndex;
         mStartStitchIndex = stitchIndex;
      }

      //---------------------------------------------------------------------------------

      /// <summary>
      /// EvaluateMegaHoopSectionChange - check if the embroidery leaves the embroiderable area
      /// of a MegaHoop
      /// </summary>
      static public void EvaluateMegaHoopSectionChange(Hoop currentHoop, Coordinate coordinate)
      {
         // Only MegaHoops are checked; for any other hoop this method does nothing.
         if (currentHoop as MegaHoop != null)
         {
            // evaluate current hoopcode from the given absolute position
            // if 'nextHoopcode is valid, it takes precedence
            THoopCode absoluteHoopCode = (currentHoop as MegaHoop).EvaluateMegaHoopCode(coordinate);

            // the current hoop may not be suitable to the relative position of the embroidery
            // but only after a successful dialog it is possible to select the 'next' megaHoop to be used
            if (MegaHoop.GetMegaHoopSection(nextHoopCode) != MegaHoop.Section.sNoSection)
            {
               absoluteHoopCode = nextHoopCode;
            }

            // now find wether the absolute position fits into the current hoop
            // and decide wether the process may run 
            // or it is interrupted and a new rehooping must be executed

            if (currentHoop.HoopCode != absoluteHoopCode)
            {
               // remember the position the embroidery should restart at
               mTargetCoordinate.SetCoordinate(coordinate);

               // out of scope - so we must interrupt the embroidering inside this method
               Exception exc = null;

               // The status is set before throwing, so the code catching the exception sees a
               // running section change.
               positionManagerStatus = PositionManagerStatus.pmsHoopSectionChangeRunning;

               // The section change is signalled by an exception; callers must catch
               // HoopSectionChangeException to resume.
               exc = new HoopSectionChangeException(absoluteHoopCode);
               throw exc;
            }
         }
      }

      /// <summary>
      /// StartNextMegaHoopSectionChange: trigers the next megaHoop section change
      /// </summary>
      static public void StartNextMegaHoopSectionChange()
      {
         // This method never returns normally.
         positionManagerStatus = PositionManagerStatus.pmsHoopSectionChangeRunning;
         Exception exc = new HoopSectionChangeException(nextHoopCode);
         throw exc;
      }

      //---------------------------------------------------------------------------------

      static public bool SetHoopBackFromRelocation(THoopCode currentHoopCode)
      {
         bool success = false;

         // A normal hoop, or a return to the same section, moves straight back; otherwise the
         // section change is started by an exception, so false is never returned from that branch.
         if ((MegaHoop.GetMegaHoopSection(HoopCodeBeforeRelocation) == MegaHoop.Section.sNoSection)
            || (currentHoopCode == HoopCodeBeforeRelocation))
         {
            // when working with normal hoops or when returning back to the original 
            // position - just let us move back
            success = mMainScreen.SetHoopPosition(PositionBeforeRelocation.X, PositionBeforeRelocation.Y, false);
         }
         else
         {
            // when working with megaHoops another MegaHoop section picked

            // start the process to pick the hoop with the correct megahoopCode
            nextHoopCode = HoopCodeBeforeRelocation;
            // The target must be stored before the throw, as ProcessMegaHoopSectionChange moves to
            // it afterwards.
            mTargetCoordinate.SetCoordinate(PositionBeforeRelocation);
            StartNextMegaHoopSectionChange();
         }

         return success;
      }

      /// <summary>
      /// EvaluateMegaHoopSectionChange - check if the embroidery leaves the embroiderable area
      /// of a MegaHoop
      /// to be used in the embroidery process (single stitch)
      /// </summary>
      static public void EvaluateMegaHoopSectionChange()
      {
         if (!MegaHoopSectionChangeIsRunning)
         {
            return;
         }

         EvaluateMegaHoopSectionChange(mMainScreen.HoopManager.AttachedHoop,
                                        mTargetCoordinate);
      }

      //---------------------------------------------------------------------------------

      /// <summary>
      /// InitMegaHoopSectionChange
      /// initialiae all members before 'running' a new megaHopp section change
      /// </summary>
      static public void InitMegaHoopSectionChange()
      {
         // prepare
         loadCurrentHoopCodeCounter = 0;
         positionManagerStatus = PositionManagerStatus.pmsIdle;

         mTargetCoordinate.SetCoordinate(0, 0);
         mOffsetAfterHoopSectionChange.SetCoordinate(0, 0);
         nextHoopCode = THoopCode.hcUndef;
      }

      /// <summary>
      /// Process a megaHoop Section change :
      /// 1. Calibrate
      /// 2. Foot down 
      /// 3. set hoop back to design center position
      /// 4. advise embroidery process to proceed
      /// </summary>
      static public void ProcessMegaHoopSectionChange(bool cancelProcess)
      {
         if (!MegaHoopSectionChangeIsRunning)
         {
            return;
         }

         bool properMove = false;

         // The cancel status is replaced below by ProceedAfterMegaHoopSectionChange before the
         // exception is thrown.
         if (cancelProcess)
         {
            positionManagerStatus = PositionManagerStatus.pmsIdle;
         }
         else
         {
            // megaHoop section change actions

            // workaround: try some times until one LoadCurrentHoopCode was successful 
            // is necessary because under certain circumstances the current hoopCode is not
            // set correctly immediately after attaching the hoop
            if (loadCurrentHoopCodeCounter < (loadCounterMax - 1))
            {
               if (mMainScreen.LoadCurrentHoopCode())
               {
                  loadCurrentHoopCodeCounter++;
                  hoopCodeHistory[loadCurrentHoopCodeCounter] = mMainScreen.HoopManager.AttachedHoop.HoopCode;
               }
            }
            else
            {
               mMainScreen.PerformCalibration();
               hoopCodeHistory[loadCurrentHoopCodeCounter] = mMainScreen.HoopManager.AttachedHoop.HoopCode;
               loadCurrentHoopCodeCounter = 0;

               string firstHoopCode = "PerformCalibration: " + hoopCodeHistory[0].ToString() + " "
                  + hoopCodeHistory[1].ToString() + " " + hoopCodeHistory[2].ToString();
               mMainScreen.m_Logger.WriteError(firstHoopCode, (int)mMainScreen.HoopManager.AttachedHoop.HoopCode);
            }

            // If the requested section is already attached, the retry counter starts again from
            // zero.
            if (nextHoopCode == mMainScreen.HoopManager.AttachedHoop.HoopCode)
            {
               // workarround for EC bug
               loadCurrentHoopCodeCounter = 0;
            }

            // arguments:
            // current hoop code 
            // target position that should lie inside the new megaHoopSection
            // this methode is not expected to return if hithoop change triggerign exception
            EvaluateMegaHoopSectionChange(mMainScreen.HoopManager.AttachedHoop, mTargetCoordinate);

            // store the mTargetCoordinate
            Coordinate targetCoordinate = mTargetCoordinate - mOffsetAfterHoopSectionChange;

            // set back the offset after all
            mOffsetAfterHoopSectionChange.SetCoordinate(0, 0);
            // Cleared before moving, so later evaluations take the section from the position
            // alone.
            nextHoopCode = THoopCode.hcUndef;

            // attach a new megaHoop section
            properMove = mMainScreen.SetHoopPosition(targetCoordinate.X, targetCoordinate.Y, false);
         }

         // notify the embroidering process to proceed
         positionManagerStatus = PositionManagerStatus.pmsProceedAfterMegaHoopSectionChange;

         // call SetFeedPosition on increase complete  
         // pass 'properMove' status the EC sagt to embroidering process 
         Exception ex = new HoopSectionChangeException(properMove);
         // Always thrown, also on cancel, where properMove stays false; the embroidering process
         // gets the move result only through this exception.
         throw ex;
      }

      /// <summary>
      /// PrepareNextMegaHoopSectionChangeWhileEmbroidering
      /// find out the position the embroidery restart in a new megaHoop section
      /// determines wether the for the supposed area the current megahoop is the best one
      /// or another section could suit better
      /// </summary>
      /// <param name="expDesign">the current design</param>
      /// <param name="currentHoop">current hoop</param>
      /// <returns>the hoop code of the next megaHoop section</returns>
      static public THoopCode PrepareNextMegaHoopSectionChangeWhileEmbroidering(
         ExpDesign expDesign, Hoop currentHoop)
      {
         // For a normal hoop nextHoopCode is left untouched.
         if (currentHoop as MegaHoop == null)
         {
            return currentHoop.HoopCode;
         }

         int currentColorStop = 0;
         int currentStichNo = 1;

         // handle MegaHoop Positions
         nextHoopCode = currentHoop.HoopCode;

         // Indexed by section value plus 1 or 2; going by the numbers beside the entries,
         // repeating upper and middle lets lower + 2 land on middle instead of running past the
         // end.
         MegaHoop.Section[] megaHoopLookUp = 
         {	
            MegaHoop.Section.sNoSection, // nothing	  = 0   
            
            MegaHoop.Section.sUpper,  // upper  = 1      row1
            MegaHoop.Section.sMiddle,  // middle  = 2
            MegaHoop.Section.sLower,  // lower   = 3

            MegaHoop.Section.sUpper,  // upper  = 1      row2
            MegaHoop.Section.sMiddle,  // middle  = 2   
         };

         bool initOk = true;

         int sectionOffsetMax = 0;
         // try to detect a new area beginning from the current hoop
         for (int megaHoopArea = 1; megaHoopArea <= 2; megaHoopArea++)
         {
            // Recomputed on each pass, so both passes look ahead from the attached section, not
            // from the one found in the previous pass.
            MegaHoop.Section currentSection = MegaHoop.GetMegaHoopSection(currentHoop.HoopCode);

            // take current position
            // and find out the 1st stitch outside the current megaHoop Area
            Coordinate currentPos = new Coordinate(designOffsetFromHoopCenter);

            expDesign.CalculatePositionOfCurrentStitch(currentPos, false);

            int stitchesToNextColorStop = 0;
            int noStitchesSinceLastColorStopCall = 0;
            Coordinate offset = new Coordinate(0, 0);

            // Walks forward to the first stitch outside the attached section; if the design ends
            // first, no change is prepared and the attached code is returned.
            while ((currentHoop as MegaHoop).IsPointInsideSection(currentSection, currentPos))
            {
               if (!expDesign.GetNextStitchOffset(
                  ref noStitchesSinceLastColorStopCall, 
                  ref stitchesToNextColorStop, 
                  offset))
               {
                  // no stitches at all more
                  initOk = false;
                  break;
               }

               currentPos.Add(offset);
            }

            if (!initOk)
            {
               break;
            }

            // These keep the two counters as GetNextStitchOffset left them at the first stitch
            // outside the section; they become the layer index and stitch number rewritten at the
            // end.
            currentStichNo = stitchesToNextColorStop;
            currentColorStop = noStitchesSinceLastColorStopCall;
            mTargetCoordinate.SetCoordinate(currentPos);
            mOffsetAfterHoopSectionChange.SetCoordinate(offset);
            currentSection = megaHoopLookUp[(int)currentSection + megaHoopArea];

            // now check how many stitches fall into the next section
            int noStitchesInThisSection = 0;

            while ((currentHoop as MegaHoop).IsPointInsideSection(
               currentSection, currentPos))
            {
               if (!expDesign.GetNextStitchOffset(
                  ref noStitchesSinceLastColorStopCall,
                  ref stitchesToNextColorStop,
                  offset))
               {
                  // no more stitches - break the loop now
                  break;
               }

               noStitchesInThisSection++;
               currentPos.Add(offset);
            }

            // The section holding the most following stitches wins; a tie goes to the middle
            // section, and a section with no stitches is never picked.
            if (noStitchesInThisSection > sectionOffsetMax)
            {
               // in a bigger sectionOffset we will get more stitches
               sectionOffsetMax = noStitchesInThisSection;

               // update the megaHoop Code - must be done after half of the cassa is embroidered!!
               nextHoopCode = MegaHoop.GetMegaHoopCode(currentSection);
            }
            else if (noStitchesInThisSection == sectionOffsetMax && sectionOffsetMax > 0)
            {
               if (currentSection == MegaHoop.Section.sMiddle)
               {
                  nextHoopCode = MegaHoop.GetMegaHoopCode(currentSection);
               }
            }
         }

         // The design is changed only when a different section was chosen.
         if (nextHoopCode != currentHoop.HoopCode)
         {
            // overwrite all stitchings between a color stop and the point of restart after a 
            // megahoopcode change by a codeEntry
            expDesign.ExpColorLayerList[currentColorStop].SetCodeForHoopSectionChange(currentStichNo);
         }

         return nextHoopCode;
      }

      //---------------------------------------------------------------------------------

      /// <summary>
      /// GetMegaHoopChangeAttributes
      /// Gets the parameters from the hoop section change dialog
      /// </summary>
      /// <param name="currentHoop">current hoop in use</param>
      /// <param name="nextCode"> megaHoop code selected in dialog</param>
      /// <param name="colorIndex">start parameters - colorindex</param>
      /// <param name="stitchIndex">start parameters - stitchindex</param>
      /// <returns>returns parameter XML code for EC function</returns>
      static public string GetMegaHoopChangeAttributes(
         Hoop currentHoop, 
         THoopCode nextCode, 
         uint colorIndex, 
         uint stitchIndex,
         OptimaCommands.TTransporterState feedDogStatus,
         OptimaCommands.TNeedlePosition needlePos,
         OptimaCommands.TFootState footStatus,
         bool continueWithEmbroidering)
      {
         // always some stitches must be done with lowered foot
         bool footInWrongPosition = false;
         // Net effect: while continuing, a raised foot is wrong; otherwise a lowered foot is
         // wrong.
         if (footStatus == OptimaCommands.TFootState.fsDown)
         {
            footInWrongPosition = true;
         }

         if (continueWithEmbroidering)
         {
            if (footStatus == OptimaCommands.TFootState.fsUp)
            {
               footInWrongPosition = true;
            }
            else
            {
               footInWrongPosition = false;
            }
         }

         string xmlString;
         // Null when currentHoop is not a MegaHoop; the member access below then throws and an
         // empty string is returned.
         MegaHoop mHoop = (currentHoop as MegaHoop);

         // get the current position of the hoop, where the embroidery
         // shall continue
         Coordinate currentPosOfHoop = mTargetCoordinate - mOffsetAfterHoopSectionChange;

         // add hoop code parameter
         try
         {
            uint hoopCode = (uint)mHoop.HoopCode;
            uint section = (uint)MegaHoop.GetMegaHoopSection(mHoop.HoopCode);
            // Builds attributes only, each followed by a space, with no enclosing element.
            xmlString = "section = \"" + section.ToString() + "\" ";
            xmlString += "hoopCode = \"" + hoopCode.ToString() + "\" ";
            xmlString += "xPos = \"" + mHoop.CurrentPosition.X.ToString() + "\" ";
            xmlString += "yPos = \"" + mHoop.CurrentPosition.Y.ToString() + "\" ";
            xmlString += "footInWrongPosition = \"" + footInWrongPosition.ToString() + "\" ";
            xmlString += "PresserFoot = \"" + footStatus.ToString() + "\" ";
            xmlString += "Needle = \"" + needlePos.ToString() + "\" ";
            xmlString += "FeedDog = \"" + feedDogStatus.ToString() + "\" ";

            // add these parameters for toggle 'advance xml command'
            hoopCode = (uint)nextCode;
            section = (uint)MegaHoop.GetMegaHoopSection(nextCode);
            xmlString += "nextSection = \"" + section.ToString() + "\" ";
            xmlString += "nextHoopCode = \"" + hoopCode.ToString() + "\" ";
            xmlString += "nextxPos = \"" + currentPosOfHoop.X.ToString() + "\" ";
            xmlString += "nextyPos = \"" + currentPosOfHoop.Y.ToString() + "\" ";

            // add the start parameters
            xmlString += "colorIndex = \"" + colorIndex.ToString() + "\" ";
            xmlString += "stitchIndex = \"" + stitchIndex.ToString() + "\" ";

         }
         catch(Exception)
         {
            // shall not happen!
            xmlString = "";
         }

         return xmlString;
      }

      //---------------------------------------------------------------------------------

      /// <summary>
      /// IsManualOffsetInsideMegaHoopArea
      /// check if the selected megaHoopCode is valid with the current position
      /// or if position of current design would leave embroidery area in new megaHoopCode
      /// </summary>
      /// <param name="currentHoop">current hoop</param>
      /// <param name="nextCode">new megaHoopCode</param>
      /// <returns>new megaHopp code is valid</returns>
      static public bool IsManualOffsetInsideMegaHoopArea(MegaHoop currentHoop, THoopCode nextCode)
      {
         int line = 0;

         try
         {
            if (currentHoop == null)
            {
               line = 4;
            }

            switch (nextCode)
            {
               case THoopCode.hcMegaHoopLower:
               case THoopCode.hcMegaHoopMiddle:
               case THoopCode.hcMegaHoopUpper:
                  break;

               default:
                  line = 777;
                  break;
            }

            // Shifts the current position in y by the section offset to get the position seen from
            // the next section; a null hoop throws here and yields false.
            Coordinate absoluteOffset = new Coordinate(0, GetHoopSectionOffset(currentHoop.HoopCode, nextCode));
            Coordinate absolutePos = new Coordinate(currentHoop.CurrentPosition + absoluteOffset);

            bool validPosInNextHoop = currentHoop.IsPointInsideEmbroideryArea(absolutePos);
            return validPosInNextHoop;

         }
         catch (Exception)
         {
            // shall not happen
            if (line == 0)
            {
               return false;
            }
            else
            {
               return false;
            }
         }
      }


      /// <summary>
      /// DoesPointFitIntoHoop
      /// check if a point lies inside the embroidery area of the hoop
      /// </summary>
      /// <param name="hoop">hoop to check</param>
      /// <param name="pos">point to check</param>
      /// <returns>true, if the point is inside the embroidery area</returns>
      static public bool DoesPointFitIntoHoop(Hoop hoop, Coordinate pos)
      {
         return hoop.IsPointInsideEmbroideryArea(pos);
      }


      #endregion

      #region Methods without public Access

      /// <summary>
      /// Checks if the outline of the design with plan offset fits into the hoop
      /// </summary>
      /// <param name="expDesign">design to check</param>
      /// <param name="hoop">hoop to check</param>
      /// <param name="position">Planned position</param>
      /// <returns>true, if OK</returns>
      public static bool DoesDesignFitIntoHoop(ExpDesign expDesign, Hoop hoop, Coordinate position)
      {
         // this is a trial calculation, please don't forget to reset the outline
         expDesign.DesignOutline.Zoom = 1.0f;
         expDesign.DesignOutline.Center = new PointF((float)position.X, (float)position.Y);

         // Check bounding rectangle
         RectangleF bounds = expDesign.DesignOutline.BoundRectangle;

         // first a very raw check using the bounds of the whole design
         // anyway, the checking of the enclosing rectangle will do later
         if (Math.Abs(bounds.Width) + Math.Abs(position.X) > Math.Abs(hoop.Size.X))
         {
            return false;
         }
         if (Math.Abs(bounds.Height) + Math.Abs(position.Y) > Math.Abs(hoop.Size.Y))
         {
            return false;
         }

         // If all four corners of the bounding rectangle lie inside, the design fits without
         // checking the outline.
         Coordinate c = new Coordinate(bounds.Left, bounds.Top);
         bool inside = hoop.IsPointInsideEmbroideryArea(c);

         c = new Coordinate(bounds.Right, bounds.Top);
         if (inside)
         {
            inside = hoop.IsPointInsideEmbroideryArea(c);
         }

         c = new Coordinate(bounds.Left, bounds.Bottom);
         if (inside)
         {
            inside = hoop.IsPointInsideEmbroideryArea(c);
         }

         c = new Coordinate(bounds.Right, bounds.Bottom);
         if (inside)
         {
            inside = hoop.IsPointInsideEmbroideryArea(c);
         }

         if (inside)
         {
            return inside;
         }

         // Check complete outline
         Coordinate[] coordArr;
         // Reached only when a corner is outside, so a design whose box pokes out can still fit by
         // its real outline.
         expDesign.DesignOutline.GetOutlineArray(out coordArr);

         // Stops at the first outline point outside; an empty outline returns false, since inside
         // is still false here.
         for (int i = 0; i < coordArr.Length; i++)
         {
            inside = hoop.IsPointInsideEmbroideryArea(coordArr[i]);
            if (!inside)
            {
               break;
            }
         }

         return inside;
      }

      #endregion

   }
}
