/*
 * Checks free space on the drive that holds the working directory, using the path's first
 * character as the drive letter, and throws with both sizes in GB when space is short.
 */
using System;
using System.IO;

namespace AionClientManager.Services
{
    static class LocalStorage
    {
        static readonly DriveInfo Drive = new DriveInfo(Directory.GetCurrentDirectory()[0].ToString());

        public static void EnsureAvailableFreeSpace(long bytes)
        {
            if (Drive.AvailableFreeSpace < bytes)
                throw new Exception($"Not enough disk space. Available: ~{Drive.AvailableFreeSpace / 1024.0 / 1024 / 1024:.00} GB | Needed: ~{bytes / 1024.0 / 1024 / 1024:.00} GB");
        }
    }
}
