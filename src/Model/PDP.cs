/*
 * Holds one pending document row: company, case number, id, description and document bytes.
 */
using System;

namespace DeskTAD.Model
{
    class PDP
    {
        public String EMP_CNPJ { get; set; }
        public String PRC_NUMERO { get; set; }
        public Int32 PDP_ID { get; set; }
        public String PDP_DESCRICAO { get; set; }
        public byte[] PDP_DOCUMENTO { get; set; }
    }
}
