using System.IO;

namespace XenGuestLib
{
    /// <summary>
    /// Reports each ready fixed drive under data/volumes/N and removes the N of drives gone.
    /// </summary>
    public class FeatureVolumeInfo : Feature
    {
        public FeatureVolumeInfo(XenStore store)
            : base(store)
        {
        }

        protected override bool Refresh(bool force)
        {
            bool changed = false;
            int n = 0;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // IsReady is checked first, since size and format cannot be read from a drive that
                // is not ready.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                    continue;
                // n counts only reported drives, so the keys run 0 to n-1 without gaps.
                string key = "data/volumes/" + n++ + "/";
                changed |= Set(key + "name", drive.Name, force);
                changed |= Set(key + "size", drive.TotalSize.ToString(), force);
                changed |= Set(key + "free", drive.TotalFreeSpace.ToString(), force);
                changed |= Set(key + "filesystem", drive.DriveFormat, force);
            }
            foreach (string stale in Store.List("data/volumes"))
            {
                // Drops entries that are non-numeric or at n or above. With two drives left,
                // data/volumes/2 is removed.
                if (!int.TryParse(stale, out int i) || i >= n)
                {
                    Remove("data/volumes/" + stale);
                    changed = true;
                }
            }
            return changed;
        }
    }
}
