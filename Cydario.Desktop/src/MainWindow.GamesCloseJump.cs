/*
 * Closes the games panel and jumps to a message by handing each request to other members of this
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using XamlAnimatedGif;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop
{
public partial class MainWindow:Window{

/// <summary>
/// The flag is cleared before UpdateTacticsVisibility is called, so that refresh runs with the game
/// already marked hidden.
/// </summary>
private void GamesClose_Click(object sender,RoutedEventArgs e){_gameVisible=false;UpdateTacticsVisibility();}
/// <summary>
/// Returns the navigation task without awaiting it, so an exception thrown synchronously by
/// NavigateToMessageAsync reaches the caller directly rather than being stored in a task.
/// </summary>
private Task JumpToMessageAsync(int channelId,int messageId){return NavigateToMessageAsync(channelId,messageId);}
}
}
