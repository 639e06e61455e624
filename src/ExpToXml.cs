/*
 * Builds XML text for design lists, stitch data and hoop recommendations, each method writing
 * through an indented XmlTextWriter into a fresh StringWriter and returning the string. Leaf
 * values go through _WriteElement, which puts the value in an element's value attribute rather
 * than in element text. Stitch deltas are packed as comma-separated x,y lists in the t attribute
 * of <p> elements. GetProgressInXml differs: it returns only a run of attribute assignments, not a
 * complete element.
 */
using System;
using System.IO;
using System.Xml;


namespace EcOnPc
{
	/// <summary>
	/// Summary description for ExpToXml.
	/// </summary>
	public class ExpToXml
	{
		/// <summary>
		/// Only the design at index active is written. An index outside the collection, negative
		/// included, leaves design_list empty and number_of_designs at 0. no_stitches counts jumps
		/// too, so 4000 stitches and 120 jumps give 4120.
		/// </summary>
		public static string CreateDesignListInXml(ExpDesignCollection designCollection, int active)
		{
			StringWriter stringWriter = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(stringWriter);

			writer.Formatting = Formatting.Indented;
			// At most one design is written below: the active one, when it is in the collection.
			int nbOfDesignsInList = (active >= 0 && active < designCollection.Count) ? 1 : 0;

			writer.WriteStartElement("DesignList");
			_WriteElement(writer, "number_of_designs", nbOfDesignsInList.ToString());
			writer.WriteStartElement("design_list");
			for (int i = 0; i < designCollection.Count; i++) {
				if (active == i) {
					writer.WriteStartElement("design_item");
					// This is always "true" here, since the branch runs only when active equals i;
					// ToLower turns the Boolean's "True" into lowercase.
					writer.WriteAttributeString("active", (active == i).ToString().ToLower());
					_WriteElement(writer, "name", designCollection[i].DesignInfo.Title);
					uint nbOfAllStitches = designCollection[i].DesignInfo.NbOfStitches + designCollection[i].DesignInfo.NbOfJumps;
					_WriteElement(writer, "no_stitches", nbOfAllStitches.ToString());
					_WriteElement(writer, "no_colours", designCollection[i].DesignInfo.NbOfColors.ToString());
					uint embroideryTime = ExpDesign.CalcEmbroideryTime(nbOfAllStitches);
					embroideryTime = designCollection[i].GetRemainingEmbroideryTimeMin();
					_WriteElement(writer, "embroidery_time", embroideryTime.ToString());
					_WriteElement(writer, "start_to_left", designCollection[i].DesignInfo.StartLeft.ToString());
					_WriteElement(writer, "start_to_right", designCollection[i].DesignInfo.StartRight.ToString());
					_WriteElement(writer, "start_to_end_x", "undef");
					_WriteElement(writer, "start_to_end_y", "undef");
					_WriteElement(writer, "start_to_top", designCollection[i].DesignInfo.StartTop.ToString());
					_WriteElement(writer, "start_to_bottom", designCollection[i].DesignInfo.StartBottom.ToString());
					_WriteElement(writer, "height", designCollection[i].DesignInfo.Height.ToString());
					_WriteElement(writer, "width", designCollection[i].DesignInfo.Width.ToString());
					_WriteElement(writer, "fabric_thickness", "undef");

					writer.WriteStartElement("thread_list");							// start of <thread_list> tag
					// Thread i is read from ExpColorList[i] for i from 0 to NbOfColors-1, so the
					// list must have at least that many entries.
					for (int j = 0; j < designCollection[i].DesignInfo.NbOfColors; j++) {
						writer.WriteStartElement("thread");								// start of <thread> tag
						// Colour is written as decimal R,G,B, for example "255,128,0".
						_WriteElement(writer, "thrd_color", designCollection[i].ExpColorList[j].ColorVal.R.ToString() + "," +
                                                        designCollection[i].ExpColorList[j].ColorVal.G.ToString() + "," +
                                                        designCollection[i].ExpColorList[j].ColorVal.B.ToString());
						_WriteElement(writer, "thrd_density", designCollection[i].ExpColorList[j].Density);
						uint thrdIndex = designCollection[i].ExpColorList[j].ManufactureCode;
						_WriteElement(writer, "thrd_code", thrdIndex.ToString());
						_WriteElement(writer, "thrd_brand", designCollection[i].ExpColorList[j].Brandname);
						_WriteElement(writer, "thrd_description", designCollection[i].ExpColorList[j].Description);
						writer.WriteEndElement();										// end of <thread> tag
					}
					writer.WriteEndElement();											// end of <thread_list> tag
					writer.WriteEndElement();											// end of <design_item> tag
				}
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			string xmlValue = stringWriter.ToString();
			writer.Close();
			return xmlValue;
		}


		/// <summary>
		/// Has the same root and zero count as CreateDesignListInXml with no active design, but
		/// omits the design_list element entirely.
		/// </summary>
		public static string CreateEmptyDesignListInXml()
		{
			StringWriter xmlString = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(xmlString);

			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("DesignList");
			int nbOfDesignsInList = 0;
			_WriteElement(writer, "number_of_designs", nbOfDesignsInList.ToString());
			writer.WriteEndElement();
			string xmlValue = xmlString.ToString();
			writer.Close();
			return xmlValue;
		}


		/// <summary>
		/// Colour layer i in ExpColorLayerList is read alongside colour i in ExpColorList, so both
		/// lists must cover NbOfColors entries. Each thread carries its stitch count, per-colour
		/// time, start and end points, first stitch number and the stitch deltas of its layer.
		/// </summary>
		public static string CreateDesignInXmlFast(ExpDesign expDesign)
		{
			StringWriter xmlString = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(xmlString);

			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("Design");

			_WriteElement(writer, "name", expDesign.DesignInfo.Title);
			
			writer.WriteStartElement("thread_list");							// start of <thread_list> tag

			for (int i = 0; i < expDesign.DesignInfo.NbOfColors; i++)
			{
				writer.WriteStartElement("thread");								// start of <thread> tag

				_WriteElement(writer, "thrd_color", expDesign.ExpColorList[i].ColorVal.R.ToString() + "," +
													expDesign.ExpColorList[i].ColorVal.G.ToString() + "," +
													expDesign.ExpColorList[i].ColorVal.B.ToString());

				_WriteElement(writer, "no_stitches", expDesign.ExpColorList[i].NbOfStitches.ToString());
				uint currentColorEmbroideryTime = ExpDesign.CalcEmbroideryTime(expDesign.ExpColorList[i].NbOfStitches);
				currentColorEmbroideryTime = expDesign.GetEmbroideryTimeOfColorMin((uint)i);
				_WriteElement(writer, "embroidery_time", currentColorEmbroideryTime.ToString());
				_WriteElement(writer, "start_position", expDesign.ExpColorLayerList[i].Startpoint.ToString());
				_WriteElement(writer, "end_position", expDesign.ExpColorLayerList[i].Endpoint.ToString());
				// RealLayerStartIndex is zero-based while start_stitch is one-based, so index 0 is
				// written as 1.
				uint startIndex = (uint)(expDesign.ExpColorLayerList[i].RealLayerStartIndex + 1);
				_WriteElement(writer, "start_stitch", startIndex.ToString());
				writer.WriteStartElement("coord");
				// There is no increment here because j advances inside the do-while, and each pass
				// emits one <p>. A layer with no stitches yields an empty <coord>.
				for (int j = 0; j < expDesign.ExpColorLayerList[i].NbOfPcStitches; ) {
					int x = 0, y = 0;
					bool firstNotWritten = true;
					string coordGroup = "";
					string currentString = "";

					// Appends "dx,dy" pairs separated by commas until the layer ends or the text
					// passes 1000 characters. The pair that crosses the limit stays in this group,
					// so groups run slightly over 1000 characters and no pair is split between two
					// <p> elements.
					do {
						if (!firstNotWritten) {
							currentString += ",";
						}
						firstNotWritten = false;
						x = expDesign.ExpColorLayerList[i].PcColorLayer[j].deltaX;
						y = expDesign.ExpColorLayerList[i].PcColorLayer[j].deltaY;
						j++;
						currentString += GetCoordString(x, y);
						if (currentString.Length > 1000) {
							coordGroup = currentString;
						    break;
						}
				    } while (j < expDesign.ExpColorLayerList[i].NbOfPcStitches);
					// Both exits of the do-while arrive here with the whole group in
					// currentString.
					coordGroup = currentString;
					writer.WriteStartElement("p");
					writer.WriteAttributeString("t", coordGroup);
					writer.WriteEndElement();											// end of <p> tag
					// Stops once every stitch of the layer is written; otherwise the next group
					// starts at the stitch after the last one written.
					if (j >= expDesign.ExpColorLayerList[i].NbOfPcStitches) {
						break;
					}
				}
				writer.WriteEndElement();												// end of <coord> tag

				writer.WriteEndElement();												// end of <thread> tag
			}
			writer.WriteEndElement();										// end of <thread_list> tag

			writer.WriteEndElement();										// end of <Design> tag
			string xmlValue = xmlString.ToString();
			writer.Close();
			return xmlValue;
		}


		/// <summary>
		/// Returns name = "value" pairs, each followed by a space, for the caller to place inside a
		/// tag. Done counts are totals minus remaining: 5000 stitches with 1200 remaining give
		/// doneStitch 3800, and the same applies per colour.
		/// </summary>
		public static string GetProgressInXml(ExpDesign expDesign, Coordinate coordinate)
		{
			string xmlValue;

			int stitchIndex = expDesign.GetPcStitchIndexOfCurrentColor();

			uint doneStitches = expDesign.NbOfStitches - expDesign.RemainingNbOfStitches;
			uint doneStitchesOfColor = expDesign.NbOfStitchesOfCurrentColor - expDesign.RemainingNbOfStitchesOfCurrentColor;

			xmlValue = "stitchIndex = \"" + stitchIndex.ToString() + "\" ";
			xmlValue = xmlValue + "colorIndex = \"" + expDesign.ProgressColorIdx.ToString() + "\" ";
			xmlValue = xmlValue + "retColor = \"" + expDesign.RemainingEmbroideryTimeOfCurrentColor.ToString() + "\" ";
			xmlValue = xmlValue + "retDesign = \"" + expDesign.RemainingEmbroideryTime.ToString() + "\" ";
			xmlValue = xmlValue + "percentColor = \"" + expDesign.RemainingPercentOfCurrentColor.ToString() + "\" ";
			xmlValue = xmlValue + "percentDesign = \"" + expDesign.RemainingPercent.ToString() + "\" ";
			xmlValue = xmlValue + "nbStitchColor = \"" + expDesign.NbOfStitchesOfCurrentColor.ToString() + "\" ";
			xmlValue = xmlValue + "nbStitchDesign = \"" + expDesign.NbOfStitches.ToString() + "\" ";
			xmlValue = xmlValue + "doneStitch = \"" + doneStitches.ToString() + "\" ";
			xmlValue = xmlValue + "doneStitchColor = \"" + doneStitchesOfColor.ToString() + "\" ";
			// The position comes from the coordinate argument, not from the design.
			xmlValue = xmlValue + "xPos = \"" + coordinate.X.ToString() + "\" ";
			xmlValue = xmlValue + "yPos = \"" + coordinate.Y.ToString() + "\" ";

			return xmlValue;
		}

		
		/// <summary>
		/// The value is written as an attribute, so the writer escapes it as attribute text;
		/// ("name", "Rose") gives &lt;name value="Rose" /&gt;.
		/// </summary>
		private static void _WriteElement(XmlTextWriter writer, string element, string attribute)
		{
			writer.WriteStartElement(element);						// start of <element> tag
			writer.WriteAttributeString("value", attribute);
			writer.WriteEndElement();								// end of <element> tag
		}

		
		/// <summary>
		/// Formats one pair without spaces, so (3, -12) gives "3,-12".
		/// </summary>
		private static string GetCoordString(int x, int y)
		{
			string value = x.ToString() + "," + y.ToString();

			return value;
		}


		/// <summary>
		/// Produces one empty RecommendedHoop element. hoopCode is the enum's numeric value and
		/// grid is always "noGrid".
		/// </summary>
		public static string CreateRecommendedHoopInfoInXml(OptimaCommands.THoopCode code, string hoopName)
		{
			StringWriter xmlString = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(xmlString);

			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("RecommendedHoop");						// start of <RecommendedHoop> tag
			writer.WriteAttributeString("hoopCode", ((int)code).ToString());	// add attribute "hoopCode" [0,1,2,3...]
			writer.WriteAttributeString("name", hoopName);						// add attribute "name" [ShortName, SmallHoop, MiddleHoop, LargeHoop...]
			writer.WriteAttributeString("grid", "noGrid");						// add attribute "grid" [noGrid, gridAlwaysOn]
			writer.WriteEndElement();											// end of <RecommendedHoop> tag
			string xmlValue = xmlString.ToString();
			writer.Close();
			return xmlValue;
		}
	}
}
