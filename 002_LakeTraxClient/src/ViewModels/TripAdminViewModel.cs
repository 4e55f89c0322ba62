/*
 * Declares an empty view model class with no members or behavior.
 */
namespace LakeTraxClient.ViewModels
{
    public class TripAdminViewModel
    {
    }
}
