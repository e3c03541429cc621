/*
 * Reads the key from the environment on each access, empty when unset.
 */
using System;

namespace Multiplayer
{
    public static class ServerSecrets
    {
        public static string TournamentSecretKey => Environment.GetEnvironmentVariable("TOURNAMENT_SECRET_KEY") ?? "";
    }
}
