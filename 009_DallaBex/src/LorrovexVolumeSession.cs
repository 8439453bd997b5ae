/*
 * Bundles what one open volume needs: its path and derived journal path, the outer and inner file
 * ports each adapted to a random-access volume, and an optional at-rest encryption context, plus
 * helpers for async access and handle release.
 */
using System;
using DallaBex.IO;

namespace DallaBex
{
    sealed class LorrovexVolumeSession
    {
        internal LorrovexVolumeSession(
            string path,
            IFileAccessPort files,
            IFileAccessPort innerFiles,
            DallaBex.Security.LorrovexAtRestEncryptionContext? atRestEncryption)
        {
            ArgumentNullException.ThrowIfNull(path);
            ArgumentNullException.ThrowIfNull(files);
            ArgumentNullException.ThrowIfNull(innerFiles);
            Path = path;
            JournalPath = LorrovexJournalPaths.GetJournalPath(path);
            Volume = LorrovexRandomAccessVolumes.Adapt(files);
            Inner = LorrovexRandomAccessVolumes.Adapt(innerFiles);
            AtRestEncryption = atRestEncryption;
        }

        internal string Path { get; }
        internal string JournalPath { get; }
        internal IRandomAccessVolume Volume { get; }
        internal IRandomAccessVolume Inner { get; }
        internal IFileAccessPort Files => Volume;
        internal IFileAccessPort InnerFiles => Inner;
        internal DallaBex.Security.LorrovexAtRestEncryptionContext? AtRestEncryption { get; }

        internal bool HasAsync => Volume.OffersAsyncPersistence;

        /// <summary>
        /// Async operations need a port that offers async persistence; without one this throws
        /// InvalidOperationException rather than falling back to synchronous I/O.
        /// </summary>
        internal IAsyncFileAccessPort RequireAsyncFiles()
        {
            if (!Volume.OffersAsyncPersistence)
            {
                throw new InvalidOperationException(
                    "Async persistence requires a file access port that implements IAsyncFileAccessPort (for example PhysicalFileAccess).");
            }

            return Volume;
        }

        internal IAsyncFileAccessPort RequireInnerOrAsyncFiles()
        {
            // Prefers the inner port when it supports async and otherwise requires the outer one,
            // so it throws only when neither port does.
            return Inner.OffersAsyncPersistence ? Inner : RequireAsyncFiles();
        }

        internal void NotifyJournalRemoved()
        {
            // Only a port that acts as a group-commit coordinator is told the journal is gone.
            if (Files is IJournalGroupCommitFileAccess coordinator)
                coordinator.OnJournalRemoved(JournalPath);
        }

        /// <summary>
        /// The inner port is visited only when it is a separate object, so a shared port is not
        /// released twice.
        /// </summary>
        internal void ReleaseCachedHandles()
        {
            ReleaseCachedHandles(Files);
            if (!ReferenceEquals(Files, InnerFiles))
                ReleaseCachedHandles(InnerFiles);
        }

        static void ReleaseCachedHandles(IFileAccessPort files)
        {
            // Only physical and encrypting ports are handled here; any other port type is ignored.
            if (files is DallaBex.IO.PhysicalFileAccess physical)
                physical.ReleaseCachedHandles();
            else if (files is DallaBex.Security.AtRestEncryptingFileAccessPort encrypting)
                encrypting.ReleaseCachedHandles();
        }
    }
}
