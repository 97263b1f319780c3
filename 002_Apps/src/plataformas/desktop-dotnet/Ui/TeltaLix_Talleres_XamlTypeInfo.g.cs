#pragma warning disable 1591

namespace TeltaLix.Talleres.TeltaLix_Talleres_XamlTypeInfo
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Threading;
    using global::Windows.UI.Xaml;
    using global::Windows.UI.Xaml.Data;
    using global::Windows.UI.Xaml.Interop;
    using global::Windows.UI.Xaml.Markup;
    using global::Windows.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media;
    using global::Windows.UI.Xaml.Media.Animation;
    using global::TeltaLix.Talleres.Views;

    internal delegate object Getter(object instance);
    internal delegate void Setter(object instance, object value);
    internal delegate object CreateFromStringMethod(string args);
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate void StaticInitializer();
}
#pragma warning restore 1591
