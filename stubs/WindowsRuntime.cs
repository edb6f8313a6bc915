/*
 * Compile-only stand-in for .NET Framework's System.Runtime.WindowsRuntime, which no registry
 * serves off Windows. It holds only what src/ calls. Windows' runtime is the host of these calls
 * and nothing of WinRT can run elsewhere, so every body throws PlatformNotSupportedException. On
 * Windows the program references the real assembly instead.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System {
  public static class WindowsRuntimeSystemExtensions {
    public static TaskAwaiter GetAwaiter(this IAsyncAction source) {
      throw new PlatformNotSupportedException();
    }

    public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) {
      throw new PlatformNotSupportedException();
    }
  }
}

namespace System.IO {
  public static class WindowsRuntimeStreamExtensions {
    public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) {
      throw new PlatformNotSupportedException();
    }
  }
}

namespace Windows.Foundation {
  public struct Size {
    public double Width { get; set; }
    public double Height { get; set; }
  }
}
