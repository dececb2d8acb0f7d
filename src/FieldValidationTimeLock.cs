using System;

namespace Ivy
{
    /// <summary>
    /// A field that also fails while it is locked, until lockUntil.
    /// </summary>
    public class FieldValidationTimeLock : FieldValidation
    {
        public DateTime lockUntil;

        public override FieldStatus Validate()
        {
            if (DateTime.Now < lockUntil)
            {
                int seconds = (int)System.Math.Ceiling((lockUntil - DateTime.Now).TotalSeconds);
                return Fail(string.Format(Dictionary.Translate("Too many attempts! Try again in {0} seconds."), seconds));
            }
            return base.Validate();
        }
    }
}
