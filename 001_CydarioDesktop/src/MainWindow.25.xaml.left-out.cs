// Left out of the build (see the README): copies of MainWindow members from MainWindow.25.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfControl = System.Windows.Controls.Control;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDataFormats = System.Windows.DataFormats;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfMenuItemView = System.Windows.Controls.MenuItem;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using IoPath = System.IO.Path;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSize = System.Windows.Size;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfThickness = System.Windows.Thickness;
using WpfFontWeights = System.Windows.FontWeights;
using Uri = System.Uri;
using WpfTextTrimming = System.Windows.TextTrimming;

namespace Cydario.Desktop;

public partial class MainWindow
{

    /// <summary>
    /// The null is cast so the call resolves to the overload that takes a ProfileActionApi.
    /// </summary>
    void ShowProfile(int id) => ShowProfile(id, (ProfileActionApi?)null);
}
