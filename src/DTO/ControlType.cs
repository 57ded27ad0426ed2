/*
 * Kinds of input control, numbered from zero in declaration order.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public enum ControlType
    {
        ComboBox,
        TextBox,
        ProfileValue,
        CreditCard,
        PasswordField,
        MultipleInput,
        CheckBox
    }
}
