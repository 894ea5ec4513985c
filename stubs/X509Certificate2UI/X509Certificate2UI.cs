// Stand-in for System.Security's X509Certificate2UI, whose SelectFromCollection throws
// NotImplementedException under Mono: a plain Windows Forms dialog that lists the certificates it
// is handed and returns the chosen ones (an empty collection when it is cancelled).
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag { SingleSelection, MultiSelection }

    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
            string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection escolhidos = new X509Certificate2Collection();
            ListView lista = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection };
            lista.Columns.Add("Emitido para", 200);
            lista.Columns.Add("Emitido por", 200);
            lista.Columns.Add("Válido até", 100);
            foreach (X509Certificate2 certificado in certificates)
            {
                lista.Items.Add(new ListViewItem(new[] { certificado.GetNameInfo(X509NameType.SimpleName, false),
                    certificado.GetNameInfo(X509NameType.SimpleName, true), certificado.NotAfter.ToShortDateString() })
                    { Tag = certificado });
            }
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel botoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, FlowDirection = FlowDirection.RightToLeft };
            botoes.Controls.AddRange(new Control[] { cancelar, ok });
            using (Form dialogo = new Form { Text = title, Width = 540, Height = 320, AcceptButton = ok, CancelButton = cancelar })
            {
                dialogo.Controls.AddRange(new Control[] { lista, new Label { Text = message, Dock = DockStyle.Top }, botoes });
                if (dialogo.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in lista.SelectedItems)
                    {
                        escolhidos.Add((X509Certificate2)item.Tag);
                    }
                }
            }
            return escolhidos;
        }
    }
}
