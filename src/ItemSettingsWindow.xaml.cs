/*
 * Lets the user keep a list of item names for each of the two types 支出 and 収入, with DataService as
 * the only store. The constructor fills the type combo box, seeds default items when nothing is
 * stored yet, and then selects 支出. Add and delete each write through DataService and then reload
 * the list from it, so after each change the list box shows what DataService returns rather than a
 * local copy.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class ItemSettingsWindow : Window
    {
        public ItemSettingsWindow()
        {
            InitializeComponent();

            // These two strings are the type keys passed to DataService, so they must match the
            // keys used in CreateDefaultItems.
            cmbType.Items.Add("支出");
            cmbType.Items.Add("収入");

            // Seeding runs before 支出 is selected, so any list load set off by that selection
            // already sees the defaults.
            CreateDefaultItems();

            cmbType.SelectedItem = "支出";
        }

        /// <summary>
        /// Runs each time the window opens, but writes the defaults only while no item is stored,
        /// so a deleted default stays deleted.
        /// </summary>
        private void CreateDefaultItems()
        {
            // One stored item of either type is enough to skip seeding for both types.
            if (DataService.LoadItems("支出").Count > 0 || DataService.LoadItems("収入").Count > 0)
                return;

            string[] expense = {
                "食費",
                "交通費",
                "通信費",
                "水道光熱費",
                "消耗品",
                "雑費"
            };

            string[] income = {
                "売上",
                "給与",
                "雑収入",
                "返金"
            };

            foreach (string item in expense)
                DataService.AddItem("支出", item);

            foreach (string item in income)
                DataService.AddItem("収入", item);
        }

        private void cmbType_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            LoadItems();
        }

        private void LoadItems()
        {
            if (cmbType.SelectedItem == null)
                return;

            string selectedType =
                cmbType.SelectedItem.ToString();

            List<string> items =
                DataService.LoadItems(selectedType);

            // Clearing ItemsSource first makes the list box rebind even if DataService hands back
            // the same list instance.
            lstItems.ItemsSource = null;
            lstItems.ItemsSource = items;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (cmbType.SelectedItem == null)
                return;

            string selectedType =
                cmbType.SelectedItem.ToString();

            // Trimmed so surrounding spaces do not produce a separate name; no duplicate check
            // happens here.
            string newItem = txtNewItem.Text.Trim();

            if (string.IsNullOrWhiteSpace(newItem))
            {
                MessageBox.Show(
                    "追加する項目名を入力してください。");
                return;
            }

            DataService.AddItem(
                selectedType,
                newItem);

            txtNewItem.Clear();

            LoadItems();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (cmbType.SelectedItem == null)
                return;

            if (lstItems.SelectedItem == null)
                return;

            string selectedType =
                cmbType.SelectedItem.ToString();

            // The list box is bound to plain strings, so ToString yields the item name itself.
            string selectedItem =
                lstItems.SelectedItem.ToString();

            MessageBoxResult result = MessageBox.Show(
                "「" + selectedItem + "」を削除しますか？",
                "確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only Yes goes on to delete; any other answer leaves the item in place.
            if (result != MessageBoxResult.Yes)
                return;

            DataService.DeleteItem(
                selectedType,
                selectedItem);

            LoadItems();
        }

        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
