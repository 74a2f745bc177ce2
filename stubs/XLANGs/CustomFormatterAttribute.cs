// Stand-in for the BizTalk attribute Microsoft.XLANGs.BaseTypes.CustomFormatter (BizTalk, the
// orchestration host, is not rebuilt). It only names the formatter that serializes the message.
using System;

namespace Microsoft.XLANGs.BaseTypes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CustomFormatterAttribute : Attribute
    {
        public CustomFormatterAttribute(Type formatterType)
        {
            FormatterType = formatterType;
        }

        public Type FormatterType { get; private set; }
    }
}
