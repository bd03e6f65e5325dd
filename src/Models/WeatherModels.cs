/*
 * Two plain enums with explicit numeric values: three query modes and four overlay corners.
 */
namespace PhotoPresenter
{
    public enum WeatherQueryMode
    {
        CityName = 0,
        CityId = 1,
        LatLon = 2
    }

    public enum OverlayPosition
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3
    }
}
