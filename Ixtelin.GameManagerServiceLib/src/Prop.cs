/*
 * Holds a mutable pair of type and value strings; ToString returns only Value, so formatted output
 * leaves out Type.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class Prop
    {
        public Prop(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return Value;
        }
    }
}
