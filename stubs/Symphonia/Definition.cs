// Part of the Symphonia engine stand-in (see SYMPHONIA3ENGINELib.cs): the definition file.
//
// <Definition version="2.3.1">
//   <Type name="CX"> <Component position="1" name="IDNumber" type="ST" maxLength="15"/> ... </Type>
//   <Segment name="PID"> <Field position="3" name="PatientIdentifierList" type="CX"
//                               required="true" repeating="true" maxLength="20"/> ... </Segment>
//   <Message name="ADTA01"> <Segment name="MSH" required="true"/> ...
//                           <Group name="Insurance" repeating="true"> <Segment name="IN1"/> </Group> </Message>
//   <Message name="ADTA05" structure="ADTA01"/>
// </Definition>
//
// Types DT and DTM are primitives read in parts: Year, Month, Day (and for DTM Hours, Minutes,
// Seconds, Millis, GmtOffset).
using System;
using System.Collections.Generic;
using System.Xml;

namespace SYMPHONIA3ENGINELib
{
    internal class FieldDef
    {
        public string Name;
        public int Position;
        public string Type;
        public bool Required;
        public bool Repeating;
        public int MaxLength;
    }

    internal class ItemDef
    {
        public string Name;
        public bool IsGroup;
        public bool Required;
        public bool Repeating;
        public List<ItemDef> Children = new List<ItemDef>();

        public string FirstSegment
        {
            get { return IsGroup ? Children[0].FirstSegment : Name; }
        }

        public ItemDef Find(string name)
        {
            return Children.Find(c => c.Name == name);
        }
    }

    internal class Definition
    {
        public string Version;
        public Dictionary<string, List<FieldDef>> Types = new Dictionary<string, List<FieldDef>>();
        public Dictionary<string, List<FieldDef>> Segments = new Dictionary<string, List<FieldDef>>();
        public Dictionary<string, ItemDef> Messages = new Dictionary<string, ItemDef>();

        public static Definition Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "Definition")
                throw new FormatException("Not a definition file: " + path);
            Definition def = new Definition();
            def.Version = root.GetAttribute("version");
            foreach (XmlElement type in root.SelectNodes("Type"))
                def.Types[type.GetAttribute("name")] = ReadFields(type.SelectNodes("Component"));
            foreach (XmlElement segment in root.SelectNodes("Segment"))
                def.Segments[segment.GetAttribute("name")] = ReadFields(segment.SelectNodes("Field"));
            foreach (XmlElement message in root.SelectNodes("Message[not(@structure)]"))
                def.Messages[message.GetAttribute("name")] = ReadItem(message);
            foreach (XmlElement message in root.SelectNodes("Message[@structure]"))
                def.Messages[message.GetAttribute("name")] = def.Messages[message.GetAttribute("structure")];
            return def;
        }

        private static List<FieldDef> ReadFields(XmlNodeList nodes)
        {
            List<FieldDef> fields = new List<FieldDef>();
            foreach (XmlElement node in nodes)
            {
                FieldDef field = new FieldDef();
                field.Name = node.GetAttribute("name");
                field.Position = int.Parse(node.GetAttribute("position"));
                field.Type = node.HasAttribute("type") ? node.GetAttribute("type") : "ST";
                field.Required = node.GetAttribute("required") == "true";
                field.Repeating = node.GetAttribute("repeating") == "true";
                field.MaxLength = node.HasAttribute("maxLength") ? int.Parse(node.GetAttribute("maxLength")) : 0;
                fields.Add(field);
            }
            return fields;
        }

        private static ItemDef ReadItem(XmlElement node)
        {
            ItemDef item = new ItemDef();
            item.Name = node.GetAttribute("name");
            item.IsGroup = node.Name != "Segment";
            item.Required = node.GetAttribute("required") == "true";
            item.Repeating = node.GetAttribute("repeating") == "true";
            foreach (XmlNode child in node.ChildNodes)
                if (child is XmlElement)
                    item.Children.Add(ReadItem((XmlElement)child));
            return item;
        }

        public List<FieldDef> Components(string type)
        {
            List<FieldDef> components;
            return Types.TryGetValue(type, out components) ? components : null;
        }
    }
}
