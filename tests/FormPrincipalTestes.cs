/*
 * Drives FormPrincipal as a user would against the Banco database. The test seeds a case, a type
 * and a pending PDF, fills the fields, and clicks Pesquisar, Buscar and Assinar pendente in that
 * order. It then checks the stored attachment, the movement and the removal of the pending row.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DeskTAD.Tests
{
    [Collection("Banco")]
    public class FormPrincipalTestes
    {
        private readonly Banco banco;

        public FormPrincipalTestes(Banco banco)
        {
            this.banco = banco;
        }

        /// <summary>
        /// Searches every nested control, because the buttons sit inside row panels inside the main
        /// panel. Each button whose text matches is clicked.
        /// </summary>
        private static void Clicar(Control pai, string texto)
        {
            foreach (Control controle in pai.Controls)
            {
                if (controle is Button && controle.Text == texto)
                {
                    ((Button)controle).PerformClick();
                }
                Clicar(controle, texto);
            }
        }

        [Fact]
        public void AssinarPendenteAnexaRegistraMovimentoERemoveOPendente()
        {
            int processo = banco.NovoProcesso("88888888000188", "2026/100");
            banco.NovoTipo("DP", "Despacho");
            int pendente = banco.NovoPendente("88888888000188", "2026/100", "Despacho inicial", Ambiente.PdfSimples());
            using (FormPrincipal janela = new FormPrincipal(banco.Servidor))
            {
                // Show is needed because PerformClick does nothing unless the button can be
                // selected, that is, visible and enabled.
                janela.Show();
                janela.txtUsuario.Text = Banco.Usuario;
                janela.txtSenha.Text = Banco.Senha;
                janela.txtCnpj.Text = "88888888000188";
                janela.txtPendente.Text = pendente.ToString();
                janela.txtMotivo.Text = "Despacho";
                janela.txtLocal.Text = "Fortaleza";
                Clicar(janela, "Pesquisar");
                // Set after Pesquisar, since only then does the combo hold the types.
                janela.cmbTipo.SelectedValue = "DP";
                Clicar(janela, "Buscar");

                Ambiente.ResponderDialogo(true);
                Clicar(janela, "Assinar pendente");
            }

            object[] anexo = banco.Linha(true, "SELECT PRC_NUMERO, TPD_CODIGO, PRX_DESCRICAO, USU_CODIGO, PRX_ANEXO FROM TB_PRX_PROCESSO_ANEXOS WHERE EMP_CNPJ = @cnpj",
                "@cnpj", "88888888000188");
            Assert.Equal(new object[] { "2026/100", "DP", "Despacho inicial", Banco.Usuario }, anexo.Take(4));
            AssinaturaTestes.ConferirAssinado((byte[])anexo[4], "Despacho", "Fortaleza");
            // The expected status code is "08" even though Anexar sets none.
            Assert.Equal(new object[] { processo, "2026/100", "08", "Documento assinado: Despacho inicial", Banco.Usuario }, banco.Linha(false,
                "SELECT PRC_ID, PRC_NUMERO, PRS_CODIGO, PRM_DESCRICAO, USU_CODIGO FROM TB_PRM_PROCESSO_MOVIMENTO WHERE EMP_CNPJ = @cnpj", "@cnpj", "88888888000188"));
            Assert.Null(banco.Linha(true, "SELECT PDP_ID FROM TB_PDP_PROCESSO_DOCUMENTOS_PENDENTES WHERE PDP_ID = @id", "@id", pendente));
        }
    }
}
