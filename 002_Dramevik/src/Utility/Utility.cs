namespace Utility
{
    // The namespace that PrivacySetting.cs imports; the first commit holds none of its classes.
}
