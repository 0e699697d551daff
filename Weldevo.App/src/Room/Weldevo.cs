/*
 * Two small enums name the eye shapes and body poses.
 */
using Weldevo.Core.About;
using Weldevo.Core.Models;

namespace Weldevo.App.Room;

internal enum Eyes
{
    Open,
    Closed,
    Squeeze,
    Angry,
    Wide
}

internal enum Pose
{
    Curl,
    Side,
    Front,
    Back
}
