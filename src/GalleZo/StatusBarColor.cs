using Microsoft.Web.WebView2.Wpf;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo;
