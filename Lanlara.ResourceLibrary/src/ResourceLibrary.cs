/*
 * Loads images, icons and bitmaps from resources embedded in this assembly and keeps them in
 * static dictionaries keyed by resource name, so a repeated request returns the same object. Icons
 * and bitmaps requested at exactly 16x16 or 32x32 have their own caches; other sizes, and lookups
 * in another assembly, are read fresh on every call. For the two cached sizes, ExtractOneIcon
 * first tries to copy a matching 24- or 32-bit entry out of the ICO data into a one-image icon,
 * and the Icon size constructor is used when it returns null. ClearCaches empties every
 * dictionary, so later requests reload from the assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Lanlara.ResourceLibrary
{
    public class ResourceLibrary
    {
        /// <summary>
        /// Resources are looked up in the assembly that contains this class, not in the caller's
        /// assembly.
        /// </summary>
        private static readonly Assembly ResourceContainer = Assembly.GetExecutingAssembly();                                                                                        
        /// <summary>
        /// Each cache holds one kind of result, and the icon and bitmap caches are also split by
        /// size, so the same resource name can appear in several of them.
        /// </summary>
        private static readonly Dictionary<string, Icon> iconsCache = new Dictionary<string, Icon>();
        private static readonly Dictionary<string, Icon> icons16Cache = new Dictionary<string, Icon>();
        private static readonly Dictionary<string, Icon> icons32Cache = new Dictionary<string, Icon>();
        private static readonly Dictionary<string, Image> imagesCache = new Dictionary<string, Image>();
        private static readonly Dictionary<string, Bitmap> bitmaps16Cache = new Dictionary<string, Bitmap>();
        private static readonly Dictionary<string, Bitmap> bitmaps32Cache = new Dictionary<string, Bitmap>();

        public static Image GetImage(string resName)
        {
            // When the resource is missing, the stream is null and nothing is cached, so null is
            // returned and each later call repeats the lookup.
            if (!imagesCache.ContainsKey(resName))
            {
                Stream imageStream = ResourceContainer.GetManifestResourceStream(resName);
                if (imageStream != null)
                {
                    // The stream is left open because GDI+ needs the source stream for the whole
                    // lifetime of an Image created from it.
                    Image image = Image.FromStream(imageStream);
                    imagesCache.Add(resName, image);
                    return image;
                }
            }
            else
            {
                return imagesCache[resName];
            }
            return null;
        }

        public static Icon GetIcon(string resName)
        {
            // Icon(Stream) picks its own default size, so this cache is separate from the sized
            // caches.
            if (!iconsCache.ContainsKey(resName))
            {
                Stream iconStream = ResourceContainer.GetManifestResourceStream(resName);
                if (iconStream != null)
                {
                    Icon icon = new Icon(iconStream);
                    iconsCache.Add(resName, icon);
                    return icon;
                }
            }
            else
            {
                return iconsCache[resName];
            }
            return null;
        }
        
        public static Icon GetIcon(string resName, Size size)
        {
            // Only exact 16x16 and 32x32 requests are cached; a 16x32 request falls through to the
            // uncached branch.
            if (size.Height == 16 && size.Width == 16)
            {
                if (!icons16Cache.ContainsKey(resName))
                {
                    Stream iconStream = ResourceContainer.GetManifestResourceStream(resName);
                    if (iconStream != null)
                    {
                        // ExtractOneIcon returns null when no 24- or 32-bit entry of this size
                        // exists or when parsing throws.
                        Icon icon = ExtractOneIcon(iconStream, size);
                        if (icon == null)
                        {
                            // ExtractOneIcon has moved the stream position while reading the
                            // directory, so the stream is rewound before the constructor reads it
                            // again.
                            iconStream.Seek(0, SeekOrigin.Begin);
                            icon = new Icon(iconStream, size);
                            icons16Cache.Add(resName, icon);
                        }
                        else
                        {
                            icons16Cache.Add(resName, icon);
                        }
                        return icon;
                    }
                }
                else
                {
                    return icons16Cache[resName];
                }
            }
            else if (size.Height == 32 && size.Width == 32)
            {
                if (!icons32Cache.ContainsKey(resName))
                {
                    Stream iconStream = ResourceContainer.GetManifestResourceStream(resName);
                    if (iconStream != null)
                    {
                        Icon icon = ExtractOneIcon(iconStream, size);
                        if (icon == null)
                        {
                            iconStream.Seek(0, SeekOrigin.Begin);
                            icon = new Icon(iconStream, size);
                            icons32Cache.Add(resName, icon);
                        }
                        else
                        {
                            icons32Cache.Add(resName, icon);
                        }
                        return icon;
                    }
                }
                else
                {
                    return icons32Cache[resName];
                }
            }
            else
            {
                // Every call for another size, for example 48x48, builds a new Icon, and it is
                // never cached.
                Stream iconStream = ResourceContainer.GetManifestResourceStream(resName);
                if (iconStream == null)
                {
                    return null;
                }
                return new Icon(iconStream, size);                
            }
            // Reached only when a 16 or 32 request finds no resource with that name.
            return null;
        }

        public static Bitmap GetIconAsBitmap(string resName, Size size)
        {
            if (size.Height == 16 && size.Width == 16)
            {
                if (!bitmaps16Cache.ContainsKey(resName))
                {
                    Stream iconStream = ResourceContainer.GetManifestResourceStream(resName);
                    if (iconStream != null)
                    {
                        Icon icon = ExtractOneIcon(iconStream, size);
                        if (icon == null)
                        {
                            iconStream.Seek(0, SeekOrigin.Begin);
                            // The temporary icon is disposed once ToBitmap has made a separate
                            // bitmap, so only the bitmap goes into the cache.
                            using (Icon curIcon = new Icon(iconStream, size))
                            {
                                Bitmap bitmap16 = curIcon.ToBitmap();
                                bitmaps16Cache.Add(resName, bitmap16);
                                return bitmap16;
                            }
                        }
                        // Here the icon from ExtractOneIcon is used only for the conversion; it is
                        // neither cached nor disposed in this method.
                        Bitmap bitmap = icon.ToBitmap();
                        bitmaps16Cache.Add(resName, bitmap);
                        return bitmap;
                    }
                }
                else
                {
                    return bitmaps16Cache[resName];
                }
            }
            else if (size.Height == 32 && size.Width == 32)
            {
                if (!bitmaps32Cache.ContainsKey(resName))
                {
                    Stream iconStream = ResourceContainer.GetManifestResourceStream(resName);
                    if (iconStream != null)
                    {
                        Icon icon = ExtractOneIcon(iconStream, size);
                        if (icon == null)
                        {
                            iconStream.Seek(0, SeekOrigin.Begin);
                            using (Icon curIcon = new Icon(iconStream, size))
                            {
                                Bitmap bitmap32 = curIcon.ToBitmap();
                                bitmaps32Cache.Add(resName, bitmap32);
                                return bitmap32;
                            }
                        }
                        Bitmap bitmap = icon.ToBitmap();
                        bitmaps32Cache.Add(resName, bitmap);
                        return bitmap;
                    }
                }
                else
                {
                    return bitmaps32Cache[resName];
                }
            }
            else
            {
                Stream iconStream = ResourceContainer.GetManifestResourceStream(resName);
                if (iconStream == null)
                {
                    return null;
                }
                // The result is not cached, so each call at an uncached size makes a new bitmap.
                return new Icon(iconStream, size).ToBitmap();
            }
            return null;
        }

        /// <summary>
        /// Returns null when no resource has this name; nothing is cached, and the caller gets the
        /// stream directly.
        /// </summary>
        public static Stream GetResource(string resName)
        {
            return ResourceContainer.GetManifestResourceStream(resName);
        }

        public static Stream GetResource(string resName, Assembly assembly)
        {
            return assembly.GetManifestResourceStream(resName);
        }

        /// <summary>
        /// Unlike the other GetIcon overloads, this one reads from the given assembly and never
        /// uses or fills a cache.
        /// </summary>
        public static Icon GetIcon(string resName, Size size, Assembly resourceContainer)
        {
            Stream iconStream = resourceContainer.GetManifestResourceStream(resName);
            if (iconStream == null)
            {
                return null;
            }
            return new Icon(iconStream, size);
        }

        public static void ClearCaches()
        {
            iconsCache.Clear();
            imagesCache.Clear();
            icons16Cache.Clear();
            icons32Cache.Clear();
            bitmaps16Cache.Clear();
            bitmaps32Cache.Clear();
        }

        /// <summary>
        /// The code reads the ICO layout: the image count is at offset 4, and 16-byte directory
        /// entries start at offset 6. Entry 2, for example, is read from 6 + 16 * 2 = 38.
        /// </summary>
        public static Icon ExtractOneIcon(Stream icoIcon, Size size)
        {
            Icon resultIcon = null;

            try
            {
                byte[] array = new byte[16];
                icoIcon.Seek(4, SeekOrigin.Begin);
                icoIcon.Read(array, 0, 2);
                // The count is read as a little-endian 16-bit value from the first two bytes of
                // the buffer.
                int imageCount = (int)BitConverter.ToInt16(array, 0);
                for (int i = 0; i < imageCount; i++)
                {
                    icoIcon.Seek((long)(6 + 16 * i), SeekOrigin.Begin);
                    icoIcon.Read(array, 0, 16);

                    // Width and height are single bytes, so an entry stored as 0 (meaning 256)
                    // matches only a requested size of 0.
                    int width = array[0];
                    int height = array[1];
                    // In each entry, the bit depth is at byte 6, the data size at byte 8 and the
                    // data offset at byte 12.
                    int bitCount = BitConverter.ToInt16(array, 6);

                    if (width == size.Width && height == size.Height)
                    {
                        // Entries with fewer than 24 bits per pixel are skipped, and the loop
                        // stops at the first entry that matches.
                        if (bitCount == 32 || bitCount == 24)
                        {
                            int imageSize = BitConverter.ToInt32(array, 8);
                            int imageOffset = BitConverter.ToInt32(array, 12);

                            // The buffer has 22 bytes more than needed, but only the first imageSize
                            // bytes are filled and written.
                            array = new byte[22 + imageSize];
                            icoIcon.Seek((long)imageOffset, SeekOrigin.Begin);
                            icoIcon.Read(array, 0, imageSize);

                            // This builds a new single-image ICO in memory: a 6-byte header (0,
                            // type 1, count 1), then one 16-byte entry, so the image data starts
                            // at 6 + 16 = 22, the offset written below.
                            MemoryStream newIconMs = new MemoryStream();
                            BinaryWriter writer = new BinaryWriter(newIconMs);
                            writer.Write((short)0);
                            writer.Write((short)1);
                            writer.Write(BitConverter.GetBytes((short)1));
                            writer.Write((byte)width);
                            writer.Write((byte)height);
                            // The colour count and the reserved byte are both written as 0.
                            writer.Write((byte)0);
                            writer.Write((byte)0);
                            writer.Write((short)256);
                            writer.Write((short)bitCount);
                            writer.Write(imageSize);
                            writer.Write(22);
                            writer.Write(array, 0, imageSize);
                            // The memory stream is rewound so the Icon constructor parses it from
                            // the header.
                            newIconMs.Seek(0, SeekOrigin.Begin);
                            resultIcon = new Icon(newIconMs);
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Any exception while reading or building the icon gives null, which the callers
                // treat as "use the Icon size constructor instead."
                return null;
            }

            return resultIcon;
        }
    }
}
