namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// One named value of an MPlugin; MakeMeasurements sets Value and PublishParameters publishes it.
    /// </summary>
    public class Parameter
    {
        public Parameter(string name, object value = null)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }
    }
}
