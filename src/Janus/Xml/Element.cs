/*
 * Wraps a LINQ to XML element behind null-tolerant helpers for building and reading XML. An
 * Element made by the parameterless constructor holds no XElement and acts as an empty
 * placeholder. Lookups on it return placeholder Elements or empty lists, getters return null and
 * log a debug line, and SetAttribute and Add do nothing. Child lookups use the wrapped element's
 * default namespace. The typed getters read text through GetValue or GetAttribute and parse it
 * with a Utils ParseOrNull helper, so a result of null can mean either missing or unparsable.
 */
using System.Xml.Linq;
using Janus.Debug;
using Janus.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Janus.Xml
{
    class Element
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Element).FullName);

        private XElement _element;

        /// <summary>
        /// Leaves _element null, so IsNull is true.
        /// </summary>
        public Element()
            : this(false)
        {
        }

        public string Name
        {
            get
            {
                return _element.Name.ToString();
            }
        }

        /// <summary>
        /// The flag is not used. This constructor also leaves _element null.
        /// </summary>
        public Element(bool enableDebug)
        {
        }

        public Element(string key)
            : this()
        {
            _element = new XElement(key);
        }

        public Element(string key, string value)
            : this()
        {
            _element = new XElement(key);
            _element.Value = value;
        }

        public Element(string key, bool value)
            : this()
        {
            _element = new XElement(key);
            // Boolean.ToString gives "True" or "False", which is lowercased here to "true" or
            // "false".
            _element.Value = value.ToString().ToLower();
        }

        public Element(string key, List<Element> values)
            : this()
        {
            _element = new XElement(key);
            _element.Name = key;
            // A placeholder child contributes null, and XContainer.Add skips null. A child whose
            // XElement already has a parent is cloned, so later edits to that child do not appear
            // here.
            _element.Add(values.Select((el) => { return el.GetXElement(); }).ToList());
        }

        public Element(XElement element)
            : this()
        {
            // The XElement is wrapped, not copied. Edits through this Element change the caller's
            // XML tree.
            _element = element;
        }

        /// <summary>
        /// XElement.Parse throws on malformed XML, and nothing here catches it.
        /// </summary>
        public static Element Parse(string xml)
        {
            return new Element(XElement.Parse(xml));
        }

        /// <summary>
        /// The path is split on dots and walked one child at a time, taking the first match in the
        /// root's default namespace at every level. For example, "a.b" finds child "a" of the root
        /// and then child "b" of that. If the final step finds nothing, a placeholder is returned.
        /// </summary>
        public Element GetElement(String fullName)
        {
            if (IsNull())
            {
                return new Element();
            }
            XElement current = null;
            XNamespace ns = _element.GetDefaultNamespace();
            foreach (string subName in fullName.Split('.'))
            {
                if (current == null)
                {
                    current = _element.Element(ns + subName);
                }
                else
                {
                    current = current.Element(ns + subName);
                }
            }

            if (current == null)
            {
                return new Element();
            }
            return new Element(current);
        }

        /// <summary>
        /// Matches only direct children whose name is in the default namespace.
        /// </summary>
        public List<Element> GetElementList(String name)
        {
            if (IsNull())
            {
                return new List<Element>();
            }
            return _element.Elements(_element.GetDefaultNamespace() + name).Select(
                (xElement) =>
                {
                    return new Element(xElement);
                }
            ).ToList();
        }

        /// <summary>
        /// Returns every direct child, whatever its name or namespace.
        /// </summary>
        public List<Element> GetElementList()
        {
            if (IsNull())
            {
                return new List<Element>();
            }
            return _element.Elements().Select(
                (xElement) =>
                {
                    return new Element(xElement);
                }
            ).ToList();
        }

        private string GetValue()
        {
            if (IsNull())
            {
                DBG.d("Cannot get value from null");
                return null;
            }
            // XElement.Value joins all descendant text, so an element with children returns their
            // text run together.
            return _element.Value;
        }

        public string GetValueAsString()
        {
            return GetValue();
        }

        /// <summary>
        /// Returns null both when the value is missing and when it cannot be parsed. Only the debug
        /// log shows which of the two happened.
        /// </summary>
        public int? GetValueAsInt()
        {
            String value = GetValue();
            if (value != null)
            {
                int? parsedInt = Int.ParseOrNull(value);
                if (parsedInt == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as int");
                }
                return parsedInt;
            }
            else
            {
                DBG.d("Unable to parse null as int");
                return null;
            }
        }

        /// <summary>
        /// Same pattern as GetValueAsInt, with Utils.UInt16 setting the valid range.
        /// </summary>
        public ushort? GetValueAsUInt16()
        {
            String value = GetValue();
            if (value != null)
            {
                ushort? parsedUInt16 = Utils.UInt16.ParseOrNull(value);
                if (parsedUInt16 == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as uint16");
                }
                return parsedUInt16;
            }
            else
            {
                DBG.d("Unable to parse null as uint16");
                return null;
            }
        }

        public long? GetValueAsLong()
        {
            String value = GetValue();
            if (value != null)
            {
                long? parsedLong = Long.ParseOrNull(value);
                if (parsedLong == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as long");
                }
                return parsedLong;
            }
            else
            {
                DBG.d("Unable to parse null as long");
                return null;
            }
        }

        public bool? GetValueAsBoolean()
        {
            String value = GetValue();
            if (value != null)
            {
                bool? parsedBool = Utils.Boolean.ParseOrNull(value);
                if (parsedBool == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as bool");
                }
                return parsedBool;
            }
            else
            {
                DBG.d("Unable to parse null as bool");
                return null;
            }
        }

        /// <summary>
        /// The key is used as a local name with no namespace. A missing attribute logs and returns
        /// null.
        /// </summary>
        public string GetAttribute(string attributeKey)
        {
            if (IsNull() || attributeKey == null)
            {
                return null;
            }
            XAttribute attr = _element.Attribute(attributeKey);
            if (attr == null)
            {
                DBG.d(String.Format("Unable to get attribute \"{0}\" from element \"{1}\"", attributeKey, Name ?? "null"));
                return null;
            }
            return attr.Value;
        }

        /// <summary>
        /// Attribute text is parsed with Int.ParseOrNull, so out-of-range numbers also give null.
        /// </summary>
        public int? GetAttributeAsInt(string attributeKey)
        {
            String value = GetAttribute(attributeKey);
            if (value != null)
            {
                int? parsedInt = Int.ParseOrNull(value);
                if (parsedInt == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as int");
                }
                return parsedInt;
            }
            else
            {
                DBG.d("Unable to parse null as int");
                return null;
            }
        }

        public bool? GetAttributeAsBool(string attributeKey)
        {
            String value = GetAttribute(attributeKey);
            if (value != null)
            {
                bool? parsedBool = Utils.Boolean.ParseOrNull(value);
                if (parsedBool == null)
                {
                    DBG.d("Unable to parse \"" + value + "\" as bool");
                }
                return parsedBool;
            }
            else
            {
                DBG.d("Unable to parse null as bool");
                return null;
            }
        }

        /// <summary>
        /// XElement.Add throws InvalidOperationException if an attribute with this name already
        /// exists, so this cannot overwrite a value.
        /// </summary>
        public void SetAttribute(string key, string value)
        {
            if (IsNull())
            {
                return;
            }
            XAttribute attr = new XAttribute(key, value);
            _element.Add(attr);
        }

        public void SetValue(string key, Element value)
        {

        }

        /// <summary>
        /// Returns the wrapped instance itself, or null for a placeholder.
        /// </summary>
        public XElement GetXElement()
        {
            return _element;
        }

        /// <summary>
        /// The element goes into a fresh XDocument. If it already has a parent, XContainer.Add adds
        /// a clone instead of the element itself.
        /// </summary>
        public override string ToString()
        {
            XDocument document = new XDocument();
            document.Add(_element);
            return document.ToString();
        }

        /// <summary>
        /// A placeholder argument adds null, which XContainer.Add ignores. An argument already in a
        /// tree is cloned, so later changes to it are not seen here.
        /// </summary>
        public void Add(Element el)
        {
            if (IsNull())
            {
                return;
            }

            _element.Add(el.GetXElement());
        }

        public bool IsNull()
        {
            return _element == null;
        }
    }
}
