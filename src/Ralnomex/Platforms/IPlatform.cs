/*
 * Enums for a platform property's value type and scope, both numbered implicitly from 0.
 */
using Ralnomex.Settings;

namespace Ralnomex.Platforms
{
    public enum PropertyType
    {
        String,
        Number,
        Boolean,
        Hidden,
        Password,
        Config
    }

    public enum PropertyScope
    {
        Project,
        User,
        UserRun,
    }
}
