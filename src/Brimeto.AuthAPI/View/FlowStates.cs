/*
 * Steps of the sign-in and trial flows; Processing, zero, is each enum's default.
 */
namespace Brimeto.AuthAPI.View
{
    public enum LoginFlowState
    {
        Processing,
        Email,
        Token,
        Finished,
    }

    public enum TrialFlowState
    {
        Processing,
        Active,
        Available,
        NotAvailable,
    }
}
