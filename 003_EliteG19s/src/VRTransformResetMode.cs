/*
 * Chooses whether a VR transform reset keeps or resets the base transform.
 */
namespace EliteG19s
{
    public enum VRTransformResetMode
    {
        PreserveBaseTransform,
        ResetBaseTransform
    }
}
