/*
 * Defines the TPD document type record and TPD_ADO, which loads the whole document type table
 * through the base connection conexao with no filter and returns one TPD per row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DeskTAD.Model
{
    class TPD
    {
        public String TPD_CODIGO { get; set; }
        public String TPD_DESCRICAO { get; set; }
    }
    class TPD_ADO : ConexaoADO
    {
        public String TPD_CODIGO { get; set; }
        public String TPD_DESCRICAO { get; set; }

        public TPD_ADO(string servidor, string usuario, string senha) : base(servidor, usuario, senha) { }
        public List<TPD> selTiposDoc()
        {
            List<TPD> retorno = new List<TPD>();
            using (conexao)
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT * FROM TB_TPD_TIPO_DOCUMENTO;");
                
                SqlCommand cmd = new SqlCommand(query.ToString(), conexao);
                conexao.Open();

                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        TPD tipo = new TPD();

                        // Both columns are read with ToString, so a NULL value becomes an empty
                        // string rather than null.
                        tipo.TPD_CODIGO = rdr["TPD_CODIGO"].ToString();
                        tipo.TPD_DESCRICAO = rdr["TPD_DESCRICAO"].ToString();

                        retorno.Add(tipo);
                    }
                }
            }
            // An empty table gives an empty list.
            return retorno;
        }
    }
}
