namespace Lanlara.XmlGrid
{
    /// <summary>
    /// What a converter gives back for text it refuses, instead of throwing: SetValue shows the
    /// message and leaves the node unchanged.
    /// </summary>
    public class InvalidValue
    {
        public InvalidValue(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
