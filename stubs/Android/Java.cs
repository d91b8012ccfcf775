// Stand-in for the Java.Lang part of Mono.Android that the Android head calls.
namespace Java.Lang
{
    public class Object
    {
        public static implicit operator Object(int value)
        {
            return new Integer(value);
        }
    }

    public abstract class Number : Object
    {
    }

    public sealed class Integer : Number
    {
        public Integer(int value)
        {
            Value = value;
        }

        internal int Value { get; }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
