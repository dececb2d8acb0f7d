namespace Ivy
{
    /// <summary>
    /// The result of a field's validation.
    /// </summary>
    public class FieldStatus
    {
        public bool Success;

        public FieldStatus(bool success)
        {
            Success = success;
        }
    }
}
