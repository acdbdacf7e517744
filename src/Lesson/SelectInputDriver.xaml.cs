/*
 * Dialog that lists the audio input devices reported by NAudio's WaveIn in a combo box and stores
 * the chosen list position in deviceNumber.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace garteBex.Lesson
{
    public partial class SelectInputDriver : Window
    {
        public int deviceNumber = 0;
        public SelectInputDriver()
        {
            InitializeComponent();

            // Starts at -1, NAudio's default mapper device, so list index 0 is device -1 and index
            // n is device n-1. With 2 devices the list holds -1, 0 and 1.
            var devices = Enumerable.Range(-1, NAudio.Wave.WaveIn.DeviceCount + 1)
               .Select(n => NAudio.Wave.WaveIn.GetCapabilities(n))
               .ToArray();

            foreach (var device in devices)
            {
                ComboBoxItem cbi = new ComboBoxItem();
                cbi.DataContext = device;
                cbi.Tag = device.ProductName;
                cbi.Content = device.ProductName;

                inputList.Items.Add(cbi);
            }
            inputList.SelectedIndex = deviceNumber;
        }

        private void InputList_Selected(object sender, RoutedEventArgs e)
        {
            var cb = sender as ComboBox;
            deviceNumber = cb.SelectedIndex;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            base.Close();
        }
    }

}
