using System;

namespace ZapyaUtilities
{
  /// <summary>The users' avatar images.</summary>
  public class AvatarManager
  {
    private static readonly Lazy<AvatarManager> instance = new Lazy<AvatarManager>(() => new AvatarManager());

    // A 1x1 transparent PNG: the blank placeholder shown when the user has chosen no picture.
    private const string BlankPng =
      "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

    public static AvatarManager Instance
    {
      get { return instance.Value; }
    }

    private AvatarManager()
    {
    }

    /// <summary>This PC's default avatar as Base64 image bytes.</summary>
    public string DefaultLocalAvatar
    {
      get { return BlankPng; }
    }
  }
}
