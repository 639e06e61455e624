// Stand-in for GotDotNet.XPath, which no registry serves: XPathReader for a plain absolute
// element path such as "/hoop/outline/point", on XmlTextReader, with the members Hoop calls.
using System.Collections.Generic;
using System.Xml;

namespace GotDotNet.XPath
{
	public class XPathReader
	{
		private readonly XmlTextReader mReader;
		private readonly string[] mPath;
		private readonly List<string> mOpenElements = new List<string>();

		public XPathReader(string fileName, string path)
		{
			mReader = new XmlTextReader(fileName);
			mReader.WhitespaceHandling = WhitespaceHandling.None;
			mPath = path.Trim('/').Split('/');
		}

		/// <summary>
		/// Moves to the next element whose path from the root is the one given; false at the end.
		/// </summary>
		public bool ReadUntilMatch()
		{
			while (mReader.Read())
			{
				if (mReader.NodeType == XmlNodeType.EndElement)
				{
					mOpenElements.RemoveAt(mOpenElements.Count - 1);
				}
				else if (mReader.NodeType == XmlNodeType.Element)
				{
					mOpenElements.Add(mReader.Name);
					bool match = IsMatch();
					if (mReader.IsEmptyElement)
						mOpenElements.RemoveAt(mOpenElements.Count - 1);
					if (match)
						return true;
				}
			}
			mReader.Close();
			return false;
		}

		private bool IsMatch()
		{
			if (mOpenElements.Count != mPath.Length)
				return false;
			for (int i = 0; i < mPath.Length; i++)
			{
				if (mOpenElements[i] != mPath[i])
					return false;
			}
			return true;
		}

		public string GetAttribute(int index)
		{
			return mReader.GetAttribute(index);
		}

		public string GetAttribute(string name)
		{
			return mReader.GetAttribute(name);
		}
	}
}
