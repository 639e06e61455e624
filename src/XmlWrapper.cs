/*
 * Turns XmlTextReader into a search for elements by name that returns the first attribute value of
 * each match. The overridden Read steps into an element's attributes and their values one call at
 * a time, keeping its position in the private flags. It returns false when it reaches an
 * attribute-bearing node whose name equals the element ExtractItem set. ExtractItem then hands
 * back that value and clears the search, and at end of document it returns an empty string.
 */
using System.Runtime.InteropServices;
using System.Xml;

namespace EcOnPc
{
	/// <summary>
	/// XmlWrapper contains XText handling
	/// </summary>
	[ComVisible(false)]
	public class XmlWrapper : XmlTextReader 
	{
		private bool _ReadAttributes = false;
		private bool _ReadAttributeValue = false;
		private string _AttributeValue = string.Empty;
		private string _AttributeName = string.Empty;
		private string _SearchElement = string.Empty;

		public  XmlWrapper(string xmlFile)
			: base(xmlFile)
		{
			WhitespaceHandling = WhitespaceHandling.None;
		}
		public override bool Read()
		{
			if (!_ReadAttributes)
			{
				// Read the next node
				bool bRead = base.Read();
				_ReadAttributes = bRead &&
					XmlNodeType.Element == NodeType &&
					0 < AttributeCount;
				return bRead;
			}

			if (_ReadAttributeValue)
			{
				_ReadAttributeValue = base.ReadAttributeValue();
				return true;
			}

			if (Name == _SearchElement)
			{
				_ReadAttributes = MoveToNextAttribute();
				_AttributeValue = Value;
				return false;
			}

			_ReadAttributes = MoveToNextAttribute();
			if (_ReadAttributes)
			{
				_ReadAttributeValue = true;
				_AttributeName = Name;
				return true;
			}

			_ReadAttributeValue = false;
			_AttributeName = string.Empty;
			// All attributes are used up, so the flags are reset and the recursive call reads the
			// next document node.
			return Read();
		}
		public string ExtractItem(string elementName)
		{
			_SearchElement =  elementName;
			do
			{
			}
			while(!EOF && Read());
			elementName = _AttributeValue;
			_AttributeValue = string.Empty;
			_SearchElement = string.Empty;
			return elementName;
		}
	}
}
