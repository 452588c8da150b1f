/*
 * Exception that carries a LicenseProblem value along with the message it passes to the base
 * Exception.
 */
namespace CommercialDictation.Licensing;

public sealed class LicenseException : Exception
{
    public LicenseException(LicenseProblem problem, string message) : base(message)
    {
        Problem = problem;
    }

    public LicenseProblem Problem { get; }
}
