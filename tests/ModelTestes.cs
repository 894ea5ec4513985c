/*
 * Tests each ADO class directly against the shared Banco database. The test seeds rows with
 * Banco's helpers or the ADO insert, then reads them back either through the ADO class or through
 * raw SQL. Each test uses its own CNPJ, because the database keeps every test's rows and all the
 * queries filter on the company.
 */
using System;
using System.Linq;
using DeskTAD.Model;
using Xunit;

namespace DeskTAD.Tests
{
    [Collection("Banco")]
    public class ModelTestes
    {
        private readonly Banco banco;
        // Over 8000 bytes, so SqlClient and the stand-in carry it in parts.
        private static readonly byte[] documento = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();

        public ModelTestes(Banco banco)
        {
            this.banco = banco;
        }

        [Fact]
        public void ListaProcessosDaEmpresa()
        {
            int primeiro = banco.NovoProcesso("11111111000111", "2026/001");
            banco.NovoProcesso("11111111000111", "2026/002");
            banco.NovoProcesso("22222222000122", "2026/003");

            // An empty number returns all of the company's cases and leaves out the other
            // company's 2026/003; a set number narrows the result to one case.
            var todos = new PRC_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).selProcesso(new PRC { EMP_CNPJ = "11111111000111", PRC_NUMERO = "" });
            var um = new PRC_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).selProcesso(new PRC { EMP_CNPJ = "11111111000111", PRC_NUMERO = "2026/001" });

            Assert.Equal(new[] { "2026/001", "2026/002" }, todos.Select(p => p.PRC_NUMERO));
            Assert.Equal(primeiro, Assert.Single(um).PRC_ID);
        }

        [Fact]
        public void BuscaDocumentoPendentePeloId()
        {
            int id = banco.NovoPendente("33333333000133", "2026/010", "Contrato", documento);
            // A second pending document on the same case checks that the id filter keeps only one.
            banco.NovoPendente("33333333000133", "2026/010", "Aditivo", new byte[] { 1 });

            PDP pendente = Assert.Single(new PDP_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).selProcesso(new PDP { EMP_CNPJ = "33333333000133", PDP_ID = id }));

            Assert.Equal(new object[] { id, "33333333000133", "2026/010", "Contrato" },
                new object[] { pendente.PDP_ID, pendente.EMP_CNPJ, pendente.PRC_NUMERO, pendente.PDP_DESCRICAO });
            Assert.Equal(documento, pendente.PDP_DOCUMENTO);
            // With no id set, all the company's pending documents.
            Assert.Equal(new[] { "Contrato", "Aditivo" }, new PDP_ADO(banco.Servidor, Banco.Usuario, Banco.Senha)
                .selProcesso(new PDP { EMP_CNPJ = "33333333000133" }).Select(p => p.PDP_DESCRICAO));
        }

        [Fact]
        public void RemoveDocumentoPendente()
        {
            int id = banco.NovoPendente("44444444000144", "2026/020", "Procuração", documento);

            new PDP_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).delete(id);

            Assert.Empty(new PDP_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).selProcesso(new PDP { EMP_CNPJ = "44444444000144", PDP_ID = id }));
        }

        [Fact]
        public void RegistraMovimentoERemovePeloId()
        {
            int processo = banco.NovoProcesso("55555555000155", "2026/030");
            // PRS_CODIGO is passed as "01", yet the row is expected to hold "08".
            new PRM_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).insert(new PRM
                { EMP_CNPJ = "55555555000155", PRC_ID = processo, PRC_NUMERO = "2026/030", PRS_CODIGO = "01", PRM_DESCRICAO = "Documento assinado: Ata", USU_CODIGO = "maria" });
            object[] movimento = banco.Linha(false, "SELECT PRM_ID, EMP_CNPJ, PRC_ID, PRC_NUMERO, PRS_CODIGO, PRM_DESCRICAO, USU_CODIGO, PRM_DATA FROM TB_PRM_PROCESSO_MOVIMENTO WHERE PRC_ID = @processo",
                "@processo", processo);

            // Skip(1) drops PRM_ID and Take(6) stops before PRM_DATA, which is checked separately.
            Assert.Equal(new object[] { "55555555000155", processo, "2026/030", "08", "Documento assinado: Ata", "maria" }, movimento.Skip(1).Take(6));
            // PRM has no date property, so a non-null PRM_DATA shows the date was filled on
            // insert.
            Assert.NotEqual(DBNull.Value, movimento[7]);

            new PRM_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).excluir((int)movimento[0]);

            Assert.Null(banco.Linha(false, "SELECT PRM_ID FROM TB_PRM_PROCESSO_MOVIMENTO WHERE PRM_ID = @id", "@id", movimento[0]));
        }

        [Fact]
        public void GuardaAnexoDoProcesso()
        {
            new PRX_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).insert(new PRX
                { EMP_CNPJ = "66666666000166", PRC_NUMERO = "2026/040", TPD_CODIGO = "OF", PRD_DESCRICAO = "Ofício", USU_CODIGO = "joao", PRX_ANEXO = documento });

            object[] anexo = banco.Linha(true, "SELECT PRC_NUMERO, TPD_CODIGO, PRX_DESCRICAO, USU_CODIGO, PRX_ANEXO, PRX_DATA FROM TB_PRX_PROCESSO_ANEXOS WHERE EMP_CNPJ = @cnpj",
                "@cnpj", "66666666000166");

            Assert.Equal(new object[] { "2026/040", "OF", "Ofício", "joao", documento }, anexo.Take(5));
            Assert.NotEqual(DBNull.Value, anexo[5]);
        }

        [Fact]
        public void ListaTiposDeDocumento()
        {
            // Contains is used rather than an exact list, because other tests add types such as DP
            // to the same table.
            banco.NovoTipo("CT", "Contrato");
            banco.NovoTipo("AT", "Ata");

            var tipos = new TPD_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).selTiposDoc();

            Assert.Contains(tipos, t => t.TPD_CODIGO == "CT" && t.TPD_DESCRICAO == "Contrato");
            Assert.Contains(tipos, t => t.TPD_CODIGO == "AT" && t.TPD_DESCRICAO == "Ata");
        }

        [Fact]
        public void InsertsRecusamCamposObrigatoriosVazios()
        {
            // The attachment has an empty type and the movement an empty number, so each insert
            // meets its required-field check.
            PRX anexo = new PRX { EMP_CNPJ = "77777777000177", PRC_NUMERO = "2026/050", TPD_CODIGO = "", PRX_ANEXO = documento };
            PRM movimento = new PRM { EMP_CNPJ = "77777777000177", PRC_ID = 1, PRC_NUMERO = "" };

            Assert.Equal("Campos obrigatórios não informados!",
                Assert.Throws<Exception>(() => new PRX_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).insert(anexo)).Message);
            Assert.Equal("Campos obrigatórios não informados! (PRM_CLASS)",
                Assert.Throws<Exception>(() => new PRM_ADO(banco.Servidor, Banco.Usuario, Banco.Senha).insert(movimento)).Message);
            // No attachment row exists for the company, so the refusal happened before any write.
            Assert.Null(banco.Linha(true, "SELECT PRX_ID FROM TB_PRX_PROCESSO_ANEXOS WHERE EMP_CNPJ = @cnpj", "@cnpj", "77777777000177"));
        }
    }
}
