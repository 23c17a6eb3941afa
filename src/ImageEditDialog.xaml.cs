/*
 * Lets the user pick one of several folders, then one image in it, and edits the action settings
 * that ImageAction reads from and writes into the file name. Choosing a folder refills the image
 * list; choosing an image fills the form from ImageAction.Parse, and every edit rebuilds the
 * previewed name through BuildFileName. Apply renames the file to that preview and Delete removes
 * it; both then re-read the folder. The shared loading flag stops the selection and list changes
 * made inside these steps from re-entering LoadParams partway through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ClickVideoWpf
{
    public partial class ImageEditDialog : Window
    {
        private readonly List<string> folderPaths;
        private readonly List<RadioButton> folderRadios = new List<RadioButton>();
        /// <summary>
        /// While true, LoadFileList and LoadParams return at once, so clearing or refilling cmbFile
        /// does not reload the form from a half-built list.
        /// </summary>
        private bool loading = false;        // 加载期间屏蔽事件
        /// <summary>
        /// Passed unchanged to ImageAction.BuildName, so a renamed file keeps the DPI that Parse
        /// found; -1 when Parse gave none.
        /// </summary>
        private int currentDpi = -1;         // 当前图片捕获 DPI（-1=无）

        public ImageEditDialog(List<string> folderPaths)
        {
            InitializeComponent();
            this.folderPaths = folderPaths;
            // 目录单选
            for (int i = 0; i < folderPaths.Count; i++)
            {
                // Tag holds the index into folderPaths, and CurrentDir relies on folderRadios
                // having the same order. The Checked handler is attached after IsChecked is set,
                // so the first radio does not load anything here.
                var rb = new RadioButton
                {
                    Content = Path.GetFileName(folderPaths[i]),
                    GroupName = "folder",
                    Tag = i,
                    IsChecked = (i == 0),
                    Margin = new System.Windows.Thickness(0, 0, 18, 0),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                rb.Checked += (s, e) => LoadFileList();
                pnlFolders.Children.Add(rb);
                folderRadios.Add(rb);
            }
            // 点击事件下拉
            cmbClick.Items.Add(new ComboBoxItem { Content = "左键单击", Tag = 1 });
            cmbClick.Items.Add(new ComboBoxItem { Content = "双击", Tag = 2 });
            cmbClick.Items.Add(new ComboBoxItem { Content = "右键", Tag = -1 });
            cmbClick.Items.Add(new ComboBoxItem { Content = "仅移动", Tag = 3 });
            cmbClick.Items.Add(new ComboBoxItem { Content = "原地不动", Tag = 0 });
            // Runs before the handlers are attached, so the preview already has a value when no
            // file is selected.
            UpdatePreview();
            // 事件
            cmbFile.SelectionChanged += (s, e) => LoadParams();
            txtName.TextChanged += (s, e) => UpdatePreview();
            cmbClick.SelectionChanged += (s, e) => UpdatePreview();
            txtOffX.TextChanged += (s, e) => UpdatePreview();
            txtOffY.TextChanged += (s, e) => UpdatePreview();
            txtWait.TextChanged += (s, e) => UpdatePreview();
            txtKeyword.TextChanged += (s, e) => UpdatePreview();
            btnApply.Click += BtnApply_Click;
            btnDelete.Click += BtnDelete_Click;
            btnClose.Click += (s, e) => { DialogResult = false; };
            // 初始加载
            LoadFileList();
        }

        /// <summary>
        /// Parses the trimmed text and falls back to def on anything that is not an int. For
        /// example, "abc" or an empty box gives def.
        /// </summary>
        private static int IntVal(TextBox tb, int def)
        {
            if (int.TryParse(tb.Text.Trim(), out int v)) return v;
            return def;
        }

        /// <summary>点击事件值：-1=右键, 0=原地不动, 1=左键, 2=双击, 3=仅移动</summary>
        private int ClickValue
        {
            get
            {
                var item = cmbClick.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag is int v) return v;
                // With no selection the value is 1 (left click), the same default as
                // SetClickValue.
                return 1;
            }
        }

        private string CurrentDir
        {
            get
            {
                // Returns null when no radio is checked, so callers must check for null before
                // combining paths.
                int idx = folderRadios.FindIndex(r => r.IsChecked == true);
                if (idx < 0 || idx >= folderPaths.Count) return null;
                return folderPaths[idx];
            }
        }

        private void LoadFileList()
        {
            if (loading) return;
            loading = true;
            try
            {
                cmbFile.Items.Clear();
                var dir = CurrentDir;
                // Lists only image files, sorted without regard to case. A missing or null folder
                // gives an empty list instead of an exception.
                var names = dir != null && Directory.Exists(dir)
                    ? Directory.GetFiles(dir).Where(f => IsImage(f)).Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<string>();
                foreach (var n in names) cmbFile.Items.Add(n);
                // This selection change is ignored because loading is true; LoadParams is called
                // after the finally block instead, once the list is complete.
                cmbFile.SelectedIndex = names.Count > 0 ? 0 : -1;
                if (names.Count == 0)
                    System.Windows.MessageBox.Show("该文件夹下没有图片", "修改图片参数", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { loading = false; }
            LoadParams();
        }

        internal static bool IsImage(string f)
        {
            // Lowercasing first makes ".PNG" and ".png" both match.
            var ext = Path.GetExtension(f)?.ToLower();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif";
        }

        private void LoadParams()
        {
            if (loading) return;
            loading = true;
            try
            {
                var file = cmbFile.SelectedItem as string;
                // With nothing selected the form keeps its old values and only the preview is
                // refreshed.
                if (file == null) { UpdatePreview(); return; }
                var p = ImageAction.Parse(Path.Combine(CurrentDir, file));
                if (p != null)
                {
                    txtName.Text = ImageAction.StripResolution(p.Name);
                    // A null CaptureDpi is stored as -1.
                    currentDpi = p.CaptureDpi ?? -1;
                    SetClickValue(p.Click);
                    txtOffX.Text = p.OffsetX.ToString();
                    txtOffY.Text = p.OffsetY.ToString();
                    txtWait.Text = p.Wait.ToString();
                    txtKeyword.Text = p.Keyword;
                }
                else
                {
                    // 非 ClickVideo 格式，用文件名填充
                    txtName.Text = Path.GetFileNameWithoutExtension(file);
                    currentDpi = -1;
                    SetClickValue(1);
                    txtOffX.Text = "0"; txtOffY.Text = "0"; txtWait.Text = "5"; txtKeyword.Text = "0";
                }
            }
            finally { loading = false; }
            UpdatePreview();
        }

        private void SetClickValue(int v)
        {
            foreach (ComboBoxItem item in cmbClick.Items)
            {
                if (item.Tag is int tv && tv == v) { cmbClick.SelectedItem = item; return; }
            }
            // A code with no matching item falls back to the first item, left click.
            cmbClick.SelectedIndex = 0; // 默认左键
        }

        /// <summary>根据当前输入组合新文件名</summary>
        private string BuildFileName()
        {
            string name = txtName.Text;
            // A blank keyword becomes "0", matching the default set for files that Parse cannot
            // read.
            string kw = string.IsNullOrWhiteSpace(txtKeyword.Text) ? "0" : txtKeyword.Text.Trim();
            string ext = ".png";
            var sel = cmbFile.SelectedItem as string;
            // Keeps the selected file's own extension, so a .jpg stays .jpg; ".png" is used only
            // when nothing usable is selected.
            if (sel != null && sel.Contains(".")) ext = Path.GetExtension(sel);
            return ImageAction.BuildName(name, ClickValue, IntVal(txtOffX, 0), IntVal(txtOffY, 0), IntVal(txtWait, 5), kw, currentDpi, null, ext);
        }

        private void UpdatePreview()
        {
            runPreview.Text = BuildFileName();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var dir = CurrentDir;
            var file = cmbFile.SelectedItem as string;
            if (dir == null || file == null)
            {
                System.Windows.MessageBox.Show("请先选择要修改的图片", "修改图片参数", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                System.Windows.MessageBox.Show("基础名称不能为空", "修改图片参数", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string oldPath = Path.Combine(dir, file);
            string newFile = BuildFileName();
            string newPath = Path.Combine(dir, newFile);
            // The comparison ignores case, so a change that only alters letter case counts as no
            // change and is not renamed.
            if (string.Equals(file, newFile, StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show("参数未变化", "修改图片参数", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (File.Exists(newPath))
            {
                var r = System.Windows.MessageBox.Show("目标文件名已存在：\n" + newFile + "\n是否覆盖该文件？", "确认覆盖", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return;
            }
            try
            {
                // File.Move does not replace an existing target, so a confirmed overwrite deletes
                // that file first.
                if (File.Exists(newPath)) File.Delete(newPath);
                File.Move(oldPath, newPath);
                System.Windows.MessageBox.Show("修改成功", "修改图片参数", MessageBoxButton.OK, MessageBoxImage.Information);
                // 刷新文件列表并选中新文件
                loading = true;
                cmbFile.Items.Clear();
                var names = Directory.GetFiles(dir).Where(f => IsImage(f)).Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var n in names) cmbFile.Items.Add(n);
                int idx = names.FindIndex(f => string.Equals(f, newFile, StringComparison.OrdinalIgnoreCase));
                // Reselects the renamed file, falling back to the first image, or to none if the
                // folder is now empty.
                cmbFile.SelectedIndex = idx >= 0 ? idx : (names.Count > 0 ? 0 : -1);
                loading = false;
                UpdatePreview();
            }
            catch (Exception ex)
            {
                // Resets the flag in case the exception came from the refresh after it was set.
                loading = false;
                System.Windows.MessageBox.Show("重命名失败：\n" + ex.Message, "修改图片参数", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var dir = CurrentDir;
            var file = cmbFile.SelectedItem as string;
            if (dir == null || file == null)
            {
                System.Windows.MessageBox.Show("请先选择要删除的图片", "删除图片", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var r = System.Windows.MessageBox.Show("确定要删除这张图片吗？\n此操作不可恢复：\n" + file, "删除图片", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) return;
            try
            {
                File.Delete(Path.Combine(dir, file));
                System.Windows.MessageBox.Show("已删除", "删除图片", MessageBoxButton.OK, MessageBoxImage.Information);
                // 刷新文件列表并选中另一个
                loading = true;
                cmbFile.Items.Clear();
                var names = Directory.GetFiles(dir).Where(f => IsImage(f)).Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var n in names) cmbFile.Items.Add(n);
                // Cleared before the new selection is made, so choosing the first remaining image
                // reloads the form from that file.
                loading = false;
                cmbFile.SelectedIndex = names.Count > 0 ? 0 : -1;
                UpdatePreview();
            }
            catch (Exception ex)
            {
                loading = false;
                System.Windows.MessageBox.Show("删除失败：\n" + ex.Message, "删除图片", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
