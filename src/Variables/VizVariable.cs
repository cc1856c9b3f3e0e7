/*
 * Named value holder that raises ValueChanged with the new value on every SetValue, even when that
 * value is unchanged; the value starts as a boxed integer 0.
 */
namespace DrabeRen.Framework.Variables
{
    public class VizVariable
    {
        public delegate void ValueEvent(VizVariable sender, object value);

        public event ValueEvent ValueChanged = null;

        protected string _name;

        private object _value = 0;

        public VizVariable(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }

        public object GetValue()
        {
            return _value;
        }

        public void SetValue(object value)
        {
            _value = value;
            if (ValueChanged != null)
            {
                ValueChanged(this, _value);
            }
        }
    }
}
