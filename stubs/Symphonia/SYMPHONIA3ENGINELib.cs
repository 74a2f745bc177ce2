// Stand-in for the Symphonia 3 HL7 engine (COM library SYMPHONIA3ENGINELib), which can't be had
// here. Managed, with only the members the relay and SHL7Library call. It parses, reads, writes,
// creates and validates HL7 v2 messages by a definition file ("PCF") in an XML format of its own:
// see Definition.cs and config/HL7v231.pcf.
using System;
using System.Collections.Generic;

namespace SYMPHONIA3ENGINELib
{
    /// <summary>
    /// MessageFactoryClass holds one definition, set by LoadDefinition, and Parse and CreateMessage
    /// throw InvalidOperationException until one is loaded; each of them returns a
    /// MessageElementClass for the message root, with an empty path. An element keeps only the
    /// shared Message and a slash-joined path, so elements taken from one root all read and write
    /// the same message. SetValue resolves its path with creation allowed and stores empty text for
    /// null, and GetElementCount gives 1 for the root.
    /// </summary>
    public interface IMessageFactory
    {
        void LoadDefinition(string path);
        int IsDefinitionLoaded();
        MessageElement Parse(string message);
        MessageElement CreateMessage(string name);
        bool CreateGenericMessages { get; set; }
    }

    public interface MessageFactory : IMessageFactory
    {
    }

    public interface IMessageElement
    {
        MessageElement GetElementAt(string path);
        string GetValue();
        void SetValue(string value);
        int GetElementCount();
        string GetName();
        IValidationErrorList Validate();
    }

    public interface MessageElement : IMessageElement
    {
    }

    public interface IValidationError
    {
        int ErrorNumber { get; }
        string Path { get; }
        string Error { get; }
    }

    public interface IValidationErrorList
    {
        int Count { get; }
        IValidationError Item(int index);
    }

    public class MessageFactoryClass : MessageFactory
    {
        private Definition m_definition;

        public bool CreateGenericMessages { get; set; }

        public void LoadDefinition(string path)
        {
            m_definition = null;
            m_definition = Definition.Load(path);
        }

        public int IsDefinitionLoaded()
        {
            return m_definition == null ? 0 : 1;
        }

        public MessageElement Parse(string message)
        {
            CheckLoaded();
            return new MessageElementClass(Message.Parse(m_definition, message, CreateGenericMessages), "");
        }

        public MessageElement CreateMessage(string name)
        {
            CheckLoaded();
            return new MessageElementClass(Message.Create(m_definition, name), "");
        }

        private void CheckLoaded()
        {
            if (m_definition == null)
                throw new InvalidOperationException("No definition loaded");
        }
    }

    /// <summary>
    /// An element of a message, named by its path from the message root (empty for the message).
    /// The path is checked against the definition here; the message is read when a value is asked.
    /// </summary>
    public class MessageElementClass : MessageElement
    {
        private readonly Message m_message;
        private readonly string m_path;

        internal MessageElementClass(Message message, string path)
        {
            m_message = message;
            m_path = path;
            if (path != "")
                m_message.Resolve(path, false);
        }

        public MessageElement GetElementAt(string path)
        {
            return new MessageElementClass(m_message, m_path == "" ? path : m_path + "/" + path);
        }

        public string GetValue()
        {
            return m_path == "" ? m_message.Encode() : m_message.Resolve(m_path, false).GetValue();
        }

        public void SetValue(string value)
        {
            m_message.Resolve(m_path, true).SetValue(value ?? "");
        }

        public int GetElementCount()
        {
            return m_path == "" ? 1 : m_message.Resolve(m_path, false).Count();
        }

        public string GetName()
        {
            if (m_path == "")
                return m_message.Name;
            string last = m_path.Substring(m_path.LastIndexOf('/') + 1);
            int bracket = last.IndexOf('[');
            return bracket < 0 ? last : last.Substring(0, bracket);
        }

        public IValidationErrorList Validate()
        {
            return new ValidationErrorListClass(m_message.Validate());
        }
    }

    public class ValidationErrorClass : IValidationError
    {
        internal ValidationErrorClass(int number, string path, string error)
        {
            ErrorNumber = number;
            Path = path;
            Error = error;
        }

        public int ErrorNumber { get; private set; }
        public string Path { get; private set; }
        public string Error { get; private set; }
    }

    public class ValidationErrorListClass : IValidationErrorList
    {
        private readonly List<IValidationError> m_errors;

        internal ValidationErrorListClass(List<IValidationError> errors)
        {
            m_errors = errors;
        }

        public int Count
        {
            get { return m_errors.Count; }
        }

        public IValidationError Item(int index)
        {
            return m_errors[index];
        }
    }
}
