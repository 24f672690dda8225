// Stand-in for the controller's date-time type of its interfaces (Ixvera.IFace.Datetime): a value with equality.
namespace Ixvera.IFace.Datetime
{
    public record struct DateTime(int Year, int Month, int Day, int Hour, int Minute, int Second);
}
