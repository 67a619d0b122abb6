/*
 * Generic delegate that takes and returns a value of one type.
 */
namespace TalvaTo
{
    public delegate T swingDataDelegate<T>(T swingDataList);
}
