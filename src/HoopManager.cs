using System;
using System.IO;
using System.Xml;
using OptimaCommands;

namespace EcOnPc
{
   /// <summary>
   /// Class to manage the hoops
   /// </summary>
   public class HoopManager
   {
      #region Member-Variablen

      // the list of all hoops
      HoopCollection mHoopList;

      // an additional hoop that handles the free arm case
      HoopFreeArm mHoopFreeArm;

      // we area calibrating a special area for the free arm
      bool mFreeArm;

      // the hoop currently attached
      Hoop mAttachedHoop;

      // flag to remember changes of the attached hoop
      bool mHoopChanged;

      // flag to remember if a hoop is attached at all
      bool mHoopAttached;

      #endregion

      #region Members

      /// <summary>
      /// has the free arm been used for positioning?
      /// </summary>
      public bool FreeArm
      {
         get { return mFreeArm; }
      }

      /// <summary>
      /// Gets the attached hoop
      /// </summary>
      public Hoop AttachedHoop
      {
         get
         {
            if (mAttachedHoop == null)
            {
               // Lazily falls back to the small hoop and stores it, so a later SetAttachedHoop
               // always takes the change branch and carries the position over from that hoop.
               mAttachedHoop = mHoopList.GetHoop(OptimaCommands.THoopCode.hcSmallHoop);
            }
            return mAttachedHoop;
         }
      }

      /// <summary>
      /// Gets a flag wether the hoop has changed or not
      /// </summary>
      public bool HoopChanged
      {
         get
         {
            // Reading this property clears the flag, so only the first read after a change returns
            // true.
            bool tmp = mHoopChanged;
            mHoopChanged = false;
            return tmp;
         }
      }

      /// <summary>
      /// Gets a flag if hoop was not attached at all since the HoopManager was created
      /// </summary>
      public bool NoHoopAtAll
      {
         get { return !mHoopAttached; }
      }

      #endregion

      #region Methods for Public Access
      //===========================================================================

      /// <summary>
      /// Constructor
      /// </summary>
      public HoopManager()
      {
         string dirName = MainScreen.WorkingFolder.FullName;

         // Create the hoop list and add all hoops
         mHoopList = new HoopCollection();
         // Tries every code from hcNoHoop up to value 15; a hoop whose information fails to load
         // is left out of the list.
         for (THoopCode hoopCode = THoopCode.hcNoHoop; (int)hoopCode < 16; hoopCode++)
         {
            Hoop newHoop = null;

            // create a MegaHoop if needed
            if (MegaHoop.GetMegaHoopSection(hoopCode) == MegaHoop.Section.sNoSection)
            {
               newHoop = new Hoop(hoopCode);
            }
            else
            {
               newHoop = new MegaHoop(hoopCode);
            }

            // use the operator of hoopCollection to add the new hoop
            // only add it if loading was successful
            if (newHoop.LoadHoopInformation())
            {
               mHoopList.Add(newHoop);
            }
         }

         // add a hoop of 'free arm'
         mHoopFreeArm = new HoopFreeArm();
         mHoopFreeArm.LoadHoopInformation();
         mHoopList.Add(mHoopFreeArm);
      }

      /// <summary>
      /// let hoop manager know what hoop is attached at the moment
      /// </summary>
      /// <param name="code">the hoop code which is passed to the hoop manager</param>
      /// <param name="freiarm">value repesenting, if the machine is currently using the freearm or normal hoops</param>
      public void SetAttachedHoop(OptimaCommands.THoopCode code, OptimaCommands.TFreiarmCode freiarm)
      {
         // Free arm mode only switches on here, and from then on every code lookup in this class
         // is mapped through CheckForFreeArmCode.
         if (freiarm == OptimaCommands.TFreiarmCode.mcFreiarm)
         {
            mFreeArm = true;
            code = HoopFreeArm.CheckForFreeArmCode(mFreeArm, code);
         }

         // With no hoop reported, the attached hoop and all flags keep their previous values.
         if (code == OptimaCommands.THoopCode.hcNoHoop)
         {
            // nothing attached
            return;
         }
         else
         {
            mHoopAttached = true;
         }


         if (mAttachedHoop == null)
         {
            mAttachedHoop = mHoopList.GetHoop(code);

            mHoopChanged = true;
         }
         else
         {
            // find out if the attached hoop is changed
            // we also have to check for a hoop type change; a hoop missing from the list is not
            // taken
            if (mAttachedHoop.HoopCode != code && mHoopList.GetHoop(code) != null)
            {
               // save current position 
               OptimaCommands.THoopCode eOldHoopCode = mAttachedHoop.HoopCode;
               Coordinate rBackupPosition = mAttachedHoop.BackupPosition;
               // Position relative to the hoop centre, moved to the new hoop below. Example:
               // Center (0,0), CurrentPosition (100,50), ChangePosition (20,0) gives (80,50); with
               // a new ChangePosition (10,0) and Center (0,0) the new CurrentPosition is (90,50).
               Coordinate attachedHoopCurrentPos = mAttachedHoop.Center + mAttachedHoop.CurrentPosition - mAttachedHoop.ChangePosition;

               mAttachedHoop = mHoopList.GetHoop(code);

               // get back back the old curren posiion
               mAttachedHoop.CurrentPosition = mAttachedHoop.ChangePosition + attachedHoopCurrentPos - mAttachedHoop.Center;

               // The changed flag is raised unless both old and new codes are MegaHoop sections.
               if ((MegaHoop.GetMegaHoopSection(code) == MegaHoop.Section.sNoSection) ||
                  (MegaHoop.GetMegaHoopSection(eOldHoopCode) == MegaHoop.Section.sNoSection))
               {
                  // when working with MegaHoops, the hoop will not change when 
                  // a new megaHoop section is picked
                  mHoopChanged = true;
               }

               // The new section takes over the backup position of the section it replaces.
               if (MegaHoop.GetMegaHoopSection(code) != MegaHoop.Section.sNoSection)
               {
                  // when working with a megaHoop we only want to store the backup Postion
                  // between 2 different megaHoop sections. That is why we assign back
                  // the backup position the megaHoop has abandoned :-)
                  mAttachedHoop.BackupPosition = rBackupPosition;

               }
            }
         }
      }

      /// <summary>
      /// Gets information of a hoop in XML format
      /// </summary>
      /// <param name="codeString">a Code-String</param>
      /// <returns>an XML encoded string</returns>
      public string CreateHoopInformationInXml(string codeString)
      {
         // XmlConvert.ToInt32 throws on a non-integer or out-of-range string, and nothing here
         // catches it.
         THoopCode eCode = (THoopCode)XmlConvert.ToInt32(codeString);
         eCode = HoopFreeArm.CheckForFreeArmCode(mFreeArm, eCode);

         string XmlString = "<GetHoopInformation value= \"ERROR, file open failed" + eCode.ToString() + "\" />";

         Hoop hoop = mHoopList.GetHoop(eCode);
         if (hoop != null)
         {
            XmlString = hoop.CreateHoopInformationInXml();
         }

         return XmlString;
      }

      /// <summary>
      /// Gets the outline of a hoop in XML format
      /// </summary>
      /// <param name="codeString">a hoop code string</param>
      /// <returns> an XML string</returns>
      public string CreateHoopOutlineInXml(string codeString)
      {
         // Unlike the hoop information, the outline lookup does not apply the free arm mapping.
         THoopCode eCode = (THoopCode)XmlConvert.ToInt32(codeString);

         string XmlString = "<GetHoopOutline value=     \"ERROR, file open failed" + eCode.ToString() + "\" />";

         Hoop hoop = mHoopList.GetHoop(eCode);
         if (hoop != null)
         {
            XmlString = hoop.CreateHoopOutlineInXml();
         }

         return XmlString;
      }

      /// <summary>
      /// Gets a hoop
      /// </summary>
      /// <param name="hoopCode">a hoop code string</param>
      /// <returns>a hoop</returns>
      public Hoop GetHoop(string hoopCode)
      {
         return GetHoop((THoopCode)XmlConvert.ToInt32(hoopCode));
      }

      /// <summary>
      /// GetHoop: finds a hoop by its code
      /// </summary>
      /// <param name="code">the identifying hoop code</param>
      /// <returns>the hoop which was found</returns>
      public Hoop GetHoop(OptimaCommands.THoopCode code)
      {
         code = HoopFreeArm.CheckForFreeArmCode(mFreeArm, code);
         return mHoopList.GetHoop(code);
      }

      /// <summary>
      /// returns hoop code of the attached hoop
      /// </summary>
      /// <returns>the current hoop code</returns>
      public THoopCode GetHoopCodeOfAttachedHoop()
      {
         // but take care that we always return a normal hoopCode 
         // of the attached hoop like "big hoop" or "israelIras"

         return HoopFreeArm.ReduceFreeArmCode(this.AttachedHoop.HoopCode);
      }

      #endregion

      #region hoop Status Information In Xml for external use

      /// <summary>
      /// creates a xml string with the hoop status information
      /// </summary>
      public static string CreateHoopStatusInXml(OptimaCommands.THoopCode hoopCode, Coordinate pos, bool hoopChangePossible,
         OptimaCommands.TTransporterState feedDogStatus, OptimaCommands.TNeedlePosition needlePos,
          OptimaCommands.TFootState footStatus, ExpectedFootState expectedFootState)
      {
         StringWriter writer = new StringWriter();
         XmlTextWriter textWriter = new XmlTextWriter(writer);
         textWriter.Formatting = Formatting.Indented;

         textWriter.WriteStartElement("CurrentHoopCode");

         bool footInWrongPosition = false;
         // If the expected foot state does not matter, a lowered foot is wrong only while a hoop
         // change is possible; otherwise a raised foot is wrong.
         if (expectedFootState == ExpectedFootState.efsUnimportant)
         {
            if (hoopChangePossible && footStatus == OptimaCommands.TFootState.fsDown)
            {
               footInWrongPosition = true;
            }
         }
         else if (footStatus == OptimaCommands.TFootState.fsUp)
         {
            footInWrongPosition = true;
         }

         textWriter.WriteAttributeString("hoopCode", ((int)hoopCode).ToString());
         textWriter.WriteAttributeString("name", hoopCode.ToString());
         textWriter.WriteAttributeString("xPos", pos.X.ToString());
         textWriter.WriteAttributeString("yPos", pos.Y.ToString());
         textWriter.WriteAttributeString("footInWrongPosition", footInWrongPosition.ToString());
         textWriter.WriteAttributeString("PresserFoot", footStatus.ToString());
         textWriter.WriteAttributeString("Needle", needlePos.ToString());
         textWriter.WriteAttributeString("FeedDog", feedDogStatus.ToString());

         textWriter.WriteEndElement();

         // No XML declaration is written, so the result is a single element with attributes.
         string XmlString = writer.ToString();
         textWriter.Close();

         return XmlString;
      }

      /// <summary>
      /// creates a xml string with the hoop position
      /// </summary>
      public static string CreateHoopPositionInXml(
         OptimaCommands.THoopCode hoopCode,
         Coordinate pos,
         bool properMove)
      {
         StringWriter writer = new StringWriter();
         XmlTextWriter textWriter = new XmlTextWriter(writer);
         textWriter.Formatting = Formatting.Indented;

         textWriter.WriteStartElement("HoopPosition");

         textWriter.WriteAttributeString("properMove", properMove.ToString());
         textWriter.WriteAttributeString("hoopCode", ((int)hoopCode).ToString());
         textWriter.WriteAttributeString("name", hoopCode.ToString());
         textWriter.WriteAttributeString("xPos", pos.X.ToString());
         textWriter.WriteAttributeString("yPos", pos.Y.ToString());

         textWriter.WriteEndElement();

         string XmlString = writer.ToString();
         textWriter.Close();

         return XmlString;
      }

      #endregion
   }
}
