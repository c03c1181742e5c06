using System;

namespace WelveRix
{
    public static class Buildtime
    {
        public static DateTime CompilationTimestampUtc => new DateTime(638410887490849494L, DateTimeKind.Utc);
    }
}
