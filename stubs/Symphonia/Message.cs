// Part of the Symphonia engine stand-in (see SYMPHONIA3ENGINELib.cs): a parsed HL7 v2 message.
// Segments are matched to the message structure of the definition (groups such as Insurance);
// paths name groups, segments, fields, components, subcomponents and date parts by their
// definition names, with an optional [n] repetition (0 when left out).
using System;
using System.Collections.Generic;
using System.Text;

namespace SYMPHONIA3ENGINELib
{
    internal class Node
    {
        public string Name;
    }

    internal class Group : Node
    {
        public List<Node> Children = new List<Node>();
    }

    internal class Segment : Node
    {
        // Fields[n] is field n; Fields[0] is the segment name. For MSH, Fields[1] is the field
        // separator and Fields[2] the encoding characters.
        public List<string> Fields = new List<string>();
    }

    internal class ResolvedPath
    {
        public List<ItemDef> Items = new List<ItemDef>();
        public List<int> Indexes = new List<int>();
        public FieldDef Field;
        public int Rep;
        public bool RepIndexed;
        public FieldDef Comp;
        public FieldDef Sub;
        public string Part;
    }

    internal class Message
    {
        private static readonly string[] DateParts = { "Year", "Month", "Day" };
        private static readonly string[] TimeParts = { "Year", "Month", "Day", "Hours", "Minutes", "Seconds", "Millis", "GmtOffset" };

        private readonly Definition m_def;
        private ItemDef m_structure;
        private readonly Group m_root = new Group();
        private char m_fs = '|', m_cs = '^', m_rs = '~', m_ss = '&';

        private Message(Definition def)
        {
            m_def = def;
        }

        public string Name
        {
            get
            {
                Segment msh = m_root.Children.Count > 0 ? m_root.Children[0] as Segment : null;
                if (msh == null || msh.Name != "MSH" || msh.Fields.Count <= 9)
                    return "";
                string[] type = msh.Fields[9].Split(m_cs);
                return type[0] + (type.Length > 1 ? type[1] : "");
            }
        }

        public static Message Parse(Definition def, string text, bool generic)
        {
            string t = (text ?? "").Trim('\x0b', '\x1c', '\r', '\n', ' ');
            if (!t.StartsWith("MSH") || t.Length < 8)
                throw new FormatException("Le texte n'est pas un message HL7");
            Message m = new Message(def);
            m.m_fs = t[3];
            int end = t.IndexOfAny(new char[] { m.m_fs, '\r', '\n' }, 4);
            string enc = t.Substring(4, (end < 0 ? t.Length : end) - 4);
            if (enc.Length > 0) m.m_cs = enc[0];
            if (enc.Length > 1) m.m_rs = enc[1];
            if (enc.Length > 3) m.m_ss = enc[3];

            List<Segment> segments = new List<Segment>();
            foreach (string line in t.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split(m.m_fs);
                if (parts[0].Length != 3)
                    throw new FormatException("Segment invalide: " + line);
                Segment segment = new Segment();
                segment.Name = parts[0];
                segment.Fields.Add(parts[0]);
                if (segment.Name == "MSH")
                    segment.Fields.Add(m.m_fs.ToString());
                for (int i = 1; i < parts.Length; i++)
                    segment.Fields.Add(parts[i]);
                segments.Add(segment);
            }
            // The structure is the message type and trigger event's (ADTA01), else the type's (ACK).
            string[] type = segments[0].Fields.Count > 9 ? segments[0].Fields[9].Split(m.m_cs) : new string[] { "" };
            string name = type[0] + (type.Length > 1 ? type[1] : "");
            if (!def.Messages.TryGetValue(name, out m.m_structure) && !def.Messages.TryGetValue(type[0], out m.m_structure) && !generic)
                throw new FormatException("Type de message non défini: " + name);

            int pos = 0;
            if (m.m_structure != null)
                Match(m.m_structure, m.m_root, segments, ref pos);
            for (; pos < segments.Count; pos++)
                m.m_root.Children.Add(segments[pos]);
            return m;
        }

        public static Message Create(Definition def, string name)
        {
            Message m = new Message(def);
            def.Messages.TryGetValue(name, out m.m_structure);
            Segment msh = new Segment();
            msh.Name = "MSH";
            msh.Fields.AddRange(new string[] { "MSH", "|", "^~\\&" });
            m.m_root.Children.Add(msh);
            m.Resolve("MSH/MessageType/MessageType", true).SetValue(name.Length > 3 ? name.Substring(0, 3) : name);
            if (name.Length > 3)
                m.Resolve("MSH/MessageType/TriggerEvent", true).SetValue(name.Substring(3));
            m.Resolve("MSH/VersionID/VersionID", true).SetValue(def.Version);
            return m;
        }

        private static void Match(ItemDef def, Group target, List<Segment> segments, ref int pos)
        {
            foreach (ItemDef item in def.Children)
            {
                while (pos < segments.Count && segments[pos].Name == item.FirstSegment)
                {
                    if (item.IsGroup)
                    {
                        Group group = new Group();
                        group.Name = item.Name;
                        Match(item, group, segments, ref pos);
                        target.Children.Add(group);
                    }
                    else
                    {
                        target.Children.Add(segments[pos]);
                        pos++;
                    }
                    if (!item.Repeating)
                        break;
                }
            }
        }

        #region Paths

        private static void ParseStep(string step, out string name, out int index, out bool indexed)
        {
            int bracket = step.IndexOf('[');
            indexed = bracket >= 0;
            name = indexed ? step.Substring(0, bracket) : step;
            index = indexed ? int.Parse(step.Substring(bracket + 1, step.IndexOf(']') - bracket - 1)) : 0;
        }

        private ResolvedPath ResolvePath(string path)
        {
            ResolvedPath rp = new ResolvedPath();
            string[] steps = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string name;
            int index, i = 0;
            bool indexed;
            ItemDef container = m_structure;
            while (i < steps.Length)
            {
                ParseStep(steps[i++], out name, out index, out indexed);
                ItemDef item = container != null ? container.Find(name) : null;
                if (item == null && rp.Items.Count == 0 && m_def.Segments.ContainsKey(name))
                    item = new ItemDef { Name = name, Repeating = true };
                if (item == null)
                    throw new ArgumentException("Element inconnu: " + path);
                rp.Items.Add(item);
                rp.Indexes.Add(index);
                if (!item.IsGroup)
                    break;
                container = item;
            }
            if (i < steps.Length)
            {
                ParseStep(steps[i++], out name, out index, out indexed);
                rp.Field = m_def.Segments[rp.Items[rp.Items.Count - 1].Name].Find(f => f.Name == name);
                if (rp.Field == null)
                    throw new ArgumentException("Element inconnu: " + path);
                rp.Rep = index;
                rp.RepIndexed = indexed;
            }
            string type = rp.Field != null ? rp.Field.Type : null;
            for (int level = 0; i < steps.Length; level++)
            {
                ParseStep(steps[i++], out name, out index, out indexed);
                List<FieldDef> components = m_def.Components(type);
                FieldDef component = components != null && level < 2 ? components.Find(c => c.Name == name) : null;
                if (component != null && level == 0)
                    rp.Comp = component;
                else if (component != null)
                    rp.Sub = component;
                else if (i == steps.Length && Array.IndexOf(type == "DT" ? DateParts : type == "DTM" ? TimeParts : new string[0], name) >= 0)
                    rp.Part = name;
                else
                    throw new ArgumentException("Element inconnu: " + path);
                type = component != null ? component.Type : type;
            }
            return rp;
        }

        public Target Resolve(string path, bool create)
        {
            return new Target(this, ResolvePath(path), create);
        }

        private Node Locate(ResolvedPath rp, int count, bool create)
        {
            Node node = m_root;
            ItemDef containerDef = m_structure;
            for (int k = 0; k < count; k++)
            {
                Group group = (Group)node;
                ItemDef item = rp.Items[k];
                List<Node> occurrences = group.Children.FindAll(n => n.Name == item.Name);
                while (occurrences.Count <= rp.Indexes[k])
                {
                    if (!create)
                        return null;
                    Node created = item.IsGroup ? (Node)new Group() : new Segment();
                    created.Name = item.Name;
                    if (!item.IsGroup)
                        ((Segment)created).Fields.Add(item.Name);
                    Insert(group, containerDef, created);
                    occurrences.Add(created);
                }
                node = occurrences[rp.Indexes[k]];
                containerDef = item;
            }
            return node;
        }

        private static void Insert(Group group, ItemDef containerDef, Node node)
        {
            int order = Order(containerDef, node.Name);
            int pos = group.Children.Count;
            for (int j = 0; j < group.Children.Count; j++)
            {
                if (Order(containerDef, group.Children[j].Name) > order)
                {
                    pos = j;
                    break;
                }
            }
            group.Children.Insert(pos, node);
        }

        private static int Order(ItemDef containerDef, string name)
        {
            int order = containerDef == null ? -1 : containerDef.Children.FindIndex(c => c.Name == name);
            return order < 0 ? int.MaxValue : order;
        }

        #endregion

        #region Values

        internal class Target
        {
            private readonly Message m;
            private readonly ResolvedPath rp;
            private readonly bool create;

            public Target(Message message, ResolvedPath path, bool create)
            {
                m = message;
                rp = path;
                this.create = create;
            }

            private Segment Segment()
            {
                return (Segment)m.Locate(rp, rp.Items.Count, create);
            }

            public string GetValue()
            {
                Node node = m.Locate(rp, rp.Items.Count, false);
                if (node == null)
                    throw NotPresent();
                if (rp.Field == null)
                    return m.Encode(node);
                Segment segment = (Segment)node;
                int pos = rp.Field.Position;
                string value = pos < segment.Fields.Count ? segment.Fields[pos] : "";
                if (segment.Name == "MSH" && pos <= 2)
                    return value;
                string[] reps = value.Split(m.m_rs);
                value = rp.Rep < reps.Length ? reps[rp.Rep] : "";
                if (rp.Comp != null)
                    value = Item(value.Split(m.m_cs), rp.Comp.Position);
                if (rp.Sub != null)
                    value = Item(value.Split(m.m_ss), rp.Sub.Position);
                if (value == "")
                    throw NotPresent();
                return rp.Part == null ? value : ReadPart(value);
            }

            public void SetValue(string value)
            {
                if (rp.Field == null || rp.Part != null)
                    throw new NotSupportedException("Seule une valeur de champ peut etre modifiee");
                Segment segment = Segment();
                int pos = rp.Field.Position;
                while (segment.Fields.Count <= pos)
                    segment.Fields.Add("");
                List<string> reps = new List<string>(segment.Fields[pos].Split(m.m_rs));
                while (reps.Count <= rp.Rep)
                    reps.Add("");
                string rep = value;
                if (rp.Comp != null)
                {
                    List<string> comps = Pad(reps[rp.Rep].Split(m.m_cs), rp.Comp.Position);
                    if (rp.Sub != null)
                    {
                        List<string> subs = Pad(comps[rp.Comp.Position - 1].Split(m.m_ss), rp.Sub.Position);
                        subs[rp.Sub.Position - 1] = value;
                        value = Join(m.m_ss, subs);
                    }
                    comps[rp.Comp.Position - 1] = value;
                    rep = Join(m.m_cs, comps);
                }
                reps[rp.Rep] = rep;
                segment.Fields[pos] = Join(m.m_rs, reps);
            }

            public int Count()
            {
                if (rp.Field == null)
                {
                    Group container = (Group)m.Locate(rp, rp.Items.Count - 1, false);
                    string name = rp.Items[rp.Items.Count - 1].Name;
                    return container == null ? 0 : container.Children.FindAll(n => n.Name == name).Count;
                }
                if (rp.Comp == null && !rp.RepIndexed)
                {
                    Segment segment = (Segment)m.Locate(rp, rp.Items.Count, false);
                    int pos = rp.Field.Position;
                    string value = segment != null && pos < segment.Fields.Count ? segment.Fields[pos] : "";
                    return value == "" ? 0 : value.Split(m.m_rs).Length;
                }
                try
                {
                    GetValue();
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }

            private string ReadPart(string value)
            {
                string stamp = value, offset = "";
                int sign = value.IndexOfAny(new char[] { '+', '-' });
                if (sign >= 0)
                {
                    stamp = value.Substring(0, sign);
                    offset = value.Substring(sign + 1);
                }
                string fraction = "";
                int dot = stamp.IndexOf('.');
                if (dot >= 0)
                {
                    fraction = stamp.Substring(dot + 1);
                    stamp = stamp.Substring(0, dot);
                }
                string part;
                switch (rp.Part)
                {
                    case "Year": part = Cut(stamp, 0, 4); break;
                    case "Month": part = Cut(stamp, 4, 2); break;
                    case "Day": part = Cut(stamp, 6, 2); break;
                    case "Hours": part = Cut(stamp, 8, 2); break;
                    case "Minutes": part = Cut(stamp, 10, 2); break;
                    case "Seconds": part = Cut(stamp, 12, 2); break;
                    case "Millis": part = fraction == "" ? "" : (fraction + "00").Substring(0, 3); break;
                    default: part = offset.Length >= 4 ? offset.Substring(0, 2) + ":" + offset.Substring(2, 2) : ""; break;
                }
                if (part == "")
                    throw NotPresent();
                return part;
            }

            private static string Cut(string text, int start, int length)
            {
                return text.Length >= start + length ? text.Substring(start, length) : "";
            }

            private static string Item(string[] items, int position)
            {
                return position <= items.Length ? items[position - 1] : "";
            }

            private static List<string> Pad(string[] items, int count)
            {
                List<string> list = new List<string>(items);
                while (list.Count < count)
                    list.Add("");
                return list;
            }

            private Exception NotPresent()
            {
                return new InvalidOperationException("Element absent du message");
            }
        }

        private static string Join(char separator, List<string> items)
        {
            int count = items.Count;
            while (count > 1 && items[count - 1] == "")
                count--;
            return string.Join(separator.ToString(), items.GetRange(0, count).ToArray());
        }

        private string Encode(Node node)
        {
            Segment segment = node as Segment;
            if (segment != null)
            {
                List<string> fields = new List<string>(segment.Fields);
                if (segment.Name == "MSH")
                    fields.RemoveAt(1);
                return Join(m_fs, fields);
            }
            StringBuilder text = new StringBuilder();
            foreach (Node child in ((Group)node).Children)
            {
                if (text.Length > 0)
                    text.Append('\r');
                text.Append(Encode(child));
            }
            return text.ToString();
        }

        public string Encode()
        {
            return Encode(m_root) + "\r";
        }

        #endregion

        #region Validation

        public List<IValidationError> Validate()
        {
            List<IValidationError> errors = new List<IValidationError>();
            if (m_structure != null)
                ValidateItems(m_structure, m_root, "", errors);
            foreach (Node node in m_root.Children)
                if (node is Segment && (m_structure == null || m_structure.Find(node.Name) == null))
                    ValidateSegment((Segment)node, node.Name, errors);
            return errors;
        }

        private void ValidateItems(ItemDef def, Group group, string prefix, List<IValidationError> errors)
        {
            foreach (ItemDef item in def.Children)
            {
                List<Node> occurrences = group.Children.FindAll(n => n.Name == item.Name);
                if (item.Required && occurrences.Count == 0)
                    errors.Add(new ValidationErrorClass(100, prefix + item.Name, "Segment obligatoire manquant"));
                for (int k = 0; k < occurrences.Count; k++)
                {
                    string path = prefix + item.Name + (item.Repeating ? "[" + k + "]" : "");
                    if (item.IsGroup)
                        ValidateItems(item, (Group)occurrences[k], path + "/", errors);
                    else
                        ValidateSegment((Segment)occurrences[k], path, errors);
                }
            }
        }

        private void ValidateSegment(Segment segment, string path, List<IValidationError> errors)
        {
            List<FieldDef> fields;
            if (!m_def.Segments.TryGetValue(segment.Name, out fields))
                return;
            foreach (FieldDef field in fields)
            {
                string value = field.Position < segment.Fields.Count ? segment.Fields[field.Position] : "";
                string fieldPath = path + "/" + field.Name;
                if (field.Required && value == "")
                    errors.Add(new ValidationErrorClass(101, fieldPath, "Champ obligatoire manquant"));
                if (value == "" || (segment.Name == "MSH" && field.Position <= 2))
                    continue;
                foreach (string rep in value.Split(m_rs))
                {
                    CheckLength(field, rep, fieldPath, errors);
                    List<FieldDef> components = m_def.Components(field.Type);
                    if (components == null || rep == "")
                        continue;
                    string[] comps = rep.Split(m_cs);
                    foreach (FieldDef component in components)
                    {
                        string comp = component.Position <= comps.Length ? comps[component.Position - 1] : "";
                        if (component.Required && comp == "")
                            errors.Add(new ValidationErrorClass(101, fieldPath + "/" + component.Name, "Composante obligatoire manquante"));
                        CheckLength(component, comp, fieldPath + "/" + component.Name, errors);
                    }
                }
            }
        }

        private static void CheckLength(FieldDef def, string value, string path, List<IValidationError> errors)
        {
            if (def.MaxLength > 0 && value.Length > def.MaxLength)
                errors.Add(new ValidationErrorClass(102, path, "Longueur maximale de " + def.MaxLength + " depassee"));
        }

        #endregion
    }
}
