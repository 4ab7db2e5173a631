// Stand-in for the reader maker's RecogSys SDK, which this project does not have:
// only the types that src/Program.cs names.
namespace RecogSys.RdrAccess
{
    public class RSI_STATUS
    {
    }

    public class RSI_RESULTS
    {
    }
}
