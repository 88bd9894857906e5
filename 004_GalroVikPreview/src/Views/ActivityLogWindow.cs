using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;
