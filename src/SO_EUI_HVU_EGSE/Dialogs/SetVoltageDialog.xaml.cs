namespace SO_EUI_HVU_EGSE.Dialogs {
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class SetVoltageDialog : Window {
        public String s_Start;
        public String s_Goal;
        public string s_Ramp;

        /// <summary>
        /// The s_ fields must be set after construction and before ShowDialog, because the Loaded
        /// event copies them into the text boxes.
        /// </summary>
        public SetVoltageDialog(string question) {
            this.InitializeComponent();

            this.Loaded += new RoutedEventHandler(SetVoltageDialog_Loaded);
            //Set question text
            this.lblQuestion.Content = question;
        }

        void SetVoltageDialog_Loaded(object sender, RoutedEventArgs e) {
            tb_Start.Text = s_Start;
            tb_Goal.Text = s_Goal;
            tb_Ramp.Text = s_Ramp;
        }

        /// <summary>
        /// Only the goal and ramp are read back. s_Start keeps its preset value even if the Start
        /// box was edited. The dialog stays open until goal and ramp are numbers.
        /// </summary>
        private void btnDialogOk_Click(object sender, RoutedEventArgs e) {
            float value;
            if (!float.TryParse(tb_Goal.Text, out value) || !float.TryParse(tb_Ramp.Text, out value)) {
                MessageBox.Show("Goal and Ramp have to be numbers !", "Error");
                return;
            }
            s_Goal = tb_Goal.Text;
            s_Ramp = tb_Ramp.Text;
            this.DialogResult = true;
            
        
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {

        }
    }

}
