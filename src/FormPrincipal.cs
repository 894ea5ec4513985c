/*
 * Carries out the signing workflow in one window. Pesquisar fills the case list and the
 * document-type combo. Buscar loads one pending document into pendente and enables its sign
 * button. The two signing actions that store their result pass PDF bytes through iTextClass and
 * then to Anexar, which writes an attachment and a movement. Anexar reads the type from cmbTipo,
 * so a search must have filled the combo first or the model refuses the empty code. AssinarArquivo
 * signs file to file and never touches the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeskTAD.Model;

namespace DeskTAD
{
    /// <summary>
    /// Main window. Each action makes the *_ADO object it needs for one call, with the server from
    /// App.config and the login typed here; whatever the model throws is shown in a MessageBox.
    /// </summary>
    class FormPrincipal : Form
    {
        private readonly string servidor;
        /// <summary>
        /// Set by Buscar and reset by AssinarPendente, and btnAssinarPendente is enabled exactly
        /// while it is non-null, so AssinarPendente only runs on a found document.
        /// </summary>
        private PDP pendente;

        /// <summary>
        /// Internal so that tests can fill the fields directly.
        /// </summary>
        internal TextBox txtUsuario = new TextBox();
        internal TextBox txtSenha = new TextBox { UseSystemPasswordChar = true };
        internal TextBox txtCnpj = new TextBox { Width = 150 };
        internal TextBox txtProcesso = new TextBox { Width = 150 };
        /// <summary>
        /// Items are the PRC objects returned by selProcesso, so SelectedItem can be cast back to
        /// PRC in AnexarPdf.
        /// </summary>
        internal ListBox lstProcessos = new ListBox { DisplayMember = "PRC_NUMERO", Width = 300 };
        /// <summary>
        /// SelectedValue is the chosen TPD_CODIGO, which Anexar stores as the attachment's type.
        /// </summary>
        internal ComboBox cmbTipo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "TPD_DESCRICAO", ValueMember = "TPD_CODIGO", Width = 300 };
        internal TextBox txtPendente = new TextBox();
        internal Label lblPendente = new Label { AutoSize = true };
        internal TextBox txtMotivo = new TextBox { Width = 200 };
        internal TextBox txtLocal = new TextBox { Width = 200 };
        internal TextBox txtMovimento = new TextBox();
        internal Button btnAssinarPendente;

        public FormPrincipal(string servidor)
        {
            this.servidor = servidor;
            Text = "DeskTAD";
            Width = 640;
            Height = 520;
            // Built before the layout because the button is both placed in a row and kept in a
            // field for Buscar to enable.
            btnAssinarPendente = Botao("Assinar pendente", AssinarPendente);
            btnAssinarPendente.Enabled = false;

            FlowLayoutPanel painel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            painel.Controls.AddRange(new Control[] {
                Linha("Usuário", txtUsuario, "Senha", txtSenha),
                Linha("CNPJ", txtCnpj, "Número do processo", txtProcesso, Botao("Pesquisar", Pesquisar)),
                lstProcessos,
                Linha("Documento pendente", txtPendente, Botao("Buscar", Buscar), lblPendente),
                Linha("Tipo de documento", cmbTipo),
                Linha("Motivo", txtMotivo, "Local", txtLocal),
                Linha(btnAssinarPendente, Botao("Anexar PDF…", AnexarPdf), Botao("Assinar arquivo…", AssinarArquivo)),
                Linha("Movimento", txtMovimento, Botao("Excluir movimento", ExcluirMovimento)) });
            Controls.Add(painel);
        }

        /// <summary>
        /// Builds one row: a Control is added as it is, and a string becomes a label padded 6
        /// pixels at the top. Any other object type throws at the string cast.
        /// </summary>
        private static FlowLayoutPanel Linha(params object[] itens)
        {
            FlowLayoutPanel linha = new FlowLayoutPanel { AutoSize = true };
            foreach (object item in itens)
            {
                linha.Controls.Add(item as Control ?? new Label { Text = (string)item, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            }
            return linha;
        }

        /// <summary>
        /// Every action runs inside this handler, so a parse or model exception becomes a message
        /// box. Its caption is the form's Text, because the lambda reads this form's property and
        /// not the button's.
        /// </summary>
        private Button Botao(string texto, Action acao)
        {
            Button botao = new Button { Text = texto, AutoSize = true };
            botao.Click += (s, e) =>
            {
                try
                {
                    acao();
                }
                catch (Exception erro)
                {
                    MessageBox.Show(erro.Message, Text);
                }
            };
            return botao;
        }

        private void Pesquisar()
        {
            // An empty number lists all of the company's cases, as ModelTestes checks.
            lstProcessos.DataSource = new PRC_ADO(servidor, txtUsuario.Text, txtSenha.Text)
                .selProcesso(new PRC { EMP_CNPJ = txtCnpj.Text, PRC_NUMERO = txtProcesso.Text });
            // Reloaded on each search, which resets the chosen type.
            cmbTipo.DataSource = new TPD_ADO(servidor, txtUsuario.Text, txtSenha.Text).selTiposDoc();
        }

        private void Buscar()
        {
            // Int32.Parse throws on empty or non-numeric text, and Botao reports that.
            // FirstOrDefault leaves null when no row matches.
            pendente = new PDP_ADO(servidor, txtUsuario.Text, txtSenha.Text)
                .selProcesso(new PDP { EMP_CNPJ = txtCnpj.Text, PDP_ID = Int32.Parse(txtPendente.Text) }).FirstOrDefault();
            lblPendente.Text = pendente == null ? "Documento pendente não encontrado." : pendente.PDP_DESCRICAO + " (processo " + pendente.PRC_NUMERO + ")";
            btnAssinarPendente.Enabled = pendente != null;
        }

        private void AssinarPendente()
        {
            // A null result means nothing was signed; the tests get null when the dialog answer is
            // false. In that case the method returns early and pendente stays loaded.
            byte[] assinado = new iTextClass().AssinarPDF(pendente.PDP_DOCUMENTO, txtMotivo.Text, txtLocal.Text);
            if (assinado == null)
            {
                return;
            }
            // The case is looked up again to get its PRC_ID for the movement. If it is not found,
            // Anexar receives null and its placeholder is refused.
            PRC processo = new PRC_ADO(servidor, txtUsuario.Text, txtSenha.Text)
                .selProcesso(new PRC { EMP_CNPJ = pendente.EMP_CNPJ, PRC_NUMERO = pendente.PRC_NUMERO }).FirstOrDefault();
            Anexar(processo, pendente.PDP_DESCRICAO, assinado);
            // The delete runs only after both inserts return, so an exception in Anexar keeps the
            // pending document.
            new PDP_ADO(servidor, txtUsuario.Text, txtSenha.Text).delete(pendente.PDP_ID);
            pendente = null;
            lblPendente.Text = "";
            btnAssinarPendente.Enabled = false;
        }

        private void AnexarPdf()
        {
            using (OpenFileDialog abrir = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" })
            {
                if (abrir.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                byte[] assinado = new iTextClass().AssinarPDF(abrir.FileName, txtMotivo.Text, txtLocal.Text);
                if (assinado != null)
                {
                    // With no case selected, SelectedItem is null and Anexar falls back to empty
                    // fields. The file name becomes the description.
                    Anexar(lstProcessos.SelectedItem as PRC, Path.GetFileName(abrir.FileName), assinado);
                }
            }
        }

        /// <summary>
        /// Stores the signed document as an attachment of the case and records one movement on it.
        /// Without a case the model's own check refuses the empty fields.
        /// </summary>
        private void Anexar(PRC processo, string descricao, byte[] assinado)
        {
            // The empty CNPJ and number make the inserts fail their required-field check, and that
            // error reaches the user through Botao.
            processo = processo ?? new PRC { EMP_CNPJ = "", PRC_NUMERO = "" };
            new PRX_ADO(servidor, txtUsuario.Text, txtSenha.Text).insert(new PRX
            {
                EMP_CNPJ = processo.EMP_CNPJ,
                PRC_NUMERO = processo.PRC_NUMERO,
                TPD_CODIGO = String.Format("{0}", cmbTipo.SelectedValue),
                PRD_DESCRICAO = descricao,
                USU_CODIGO = txtUsuario.Text,
                PRX_ANEXO = assinado
            });
            new PRM_ADO(servidor, txtUsuario.Text, txtSenha.Text).insert(new PRM
            {
                EMP_CNPJ = processo.EMP_CNPJ,
                PRC_ID = processo.PRC_ID,
                PRC_NUMERO = processo.PRC_NUMERO,
                PRM_DESCRICAO = "Documento assinado: " + descricao,
                USU_CODIGO = txtUsuario.Text
            });
        }

        private void AssinarArquivo()
        {
            using (OpenFileDialog abrir = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" })
            using (SaveFileDialog salvar = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf" })
            {
                // The save dialog opens only after the open dialog returns OK, because &&
                // short-circuits.
                if (abrir.ShowDialog() == DialogResult.OK && salvar.ShowDialog() == DialogResult.OK)
                {
                    new iTextClass().Sign(abrir.FileName, salvar.FileName);
                }
            }
        }

        private void ExcluirMovimento()
        {
            new PRM_ADO(servidor, txtUsuario.Text, txtSenha.Text).excluir(Int32.Parse(txtMovimento.Text));
        }
    }
}
