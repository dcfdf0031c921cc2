-- Sample rows for the stand-in Gestores database: two branches, their products and movements,
-- and the stored reports (one with an FR3 layout) that the service and its tests read.

insert into tab_filial (cod_filial, cnpj) values (1, '12.345.678/0001-90'), (2, '98.765.432/0001-10');

insert into fis_tipo_operacao (id_operacao, cod_filial, desc_operacao, tipo, bonificacao) values
    (1, 1, 'Venda ao consumidor', 'V', 'N'),
    (2, 1, 'Venda a prazo', 'V', 'N'),
    (3, 1, 'Compra para revenda', 'C', 'N'),
    (4, 1, 'Bonificacao recebida', 'C', 'S'),
    (5, 1, 'Uso interno', 'S', 'N');

insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto) values
    (1, 1, '1001', 'Arroz Tipo 1 5kg'),
    (2, 1, '1002', 'Feijao Carioca 1kg'),
    (3, 1, '1003', 'Oleo de Soja 900ml'),
    (4, 2, '2001', 'Cafe Torrado 500g');

insert into est_produto_preco (id_produto, cod_filial, custo_contabil, preco_custo, preco_compra) values
    (1, 1, 18.50, 18.00, 17.90),
    (2, 1, 6.20, 6.00, 5.95),
    (3, 1, 5.10, 5.00, 4.99);

insert into mv_venda (id_venda, cod_filial, id_operacao, data, data_envio, modelo, situacao, tipo_venda, cfop) values
    (1, 1, 1, '2026-11-10 09:30', '2026-11-10 09:31', '65', 1, 'V', '5102'),
    (2, 1, 2, '2026-11-12 15:00', null, '55', 1, 'V', '5102'),
    (3, 1, 1, '2026-11-20 11:00', '2026-11-20 11:01', '65', 2, 'V', '5102');

insert into mv_venda_produto (id_venda, cod_filial, id_produto, situacao, cfop, quantidade, total, p_contabil, p_custo, p_compra,
                              icms_cst, icms_aliq, icms_valor, pis_cofins_cst, pis_aliq, pis_valor, cofins_aliq, cofins_valor, credito_natureza) values
    (1, 1, 1, 1, '5102', 2, 49.80, 18.50, 18.00, 17.90, '000', 18, 8.96, '01', 1.65, 0.82, 7.6, 3.78, '101'),
    (1, 1, 2, 1, '5102', 3, 26.70, 6.20, 6.00, 5.95, '000', 18, 4.81, '01', 1.65, 0.44, 7.6, 2.03, '101'),
    (2, 1, 1, 1, '5102', 1, 24.90, 18.50, 18.00, 17.90, '000', 18, 4.48, '01', 1.65, 0.41, 7.6, 1.89, '101'),
    (2, 1, 3, 1, '5102', 4, 31.60, 5.10, 5.00, 4.99, '060', 0, 0, '04', 0, 0, 0, 0, '999'),
    (3, 1, 2, 1, '5102', 9, 80.10, 6.20, 6.00, 5.95, '000', 18, 14.42, '01', 1.65, 1.32, 7.6, 6.09, '101');

insert into mv_nota_saida (id_nota_saida, cod_filial, id_operacao, data_emissao, data_saida, ind_oper, sit_doc) values
    (1, 1, 2, '2026-11-15', '2026-11-15', '1', '00');

insert into mv_nota_saida_itens (id_nota_saida, cod_filial, id_produto, cfop, quantidade, valor_total, ipi_valor, st_valor, frete, seguro, despesas, vfcpst,
                                 p_contabil, p_custo, p_compra, cst_csosn, icms_aliquota, icms_valor, pis_cofins_cst, pis_aliquota, pis_valor, cofins_aliquota, cofins_valor, credito_natureza) values
    (1, 1, 3, '5102', 10, 79.00, 0, 0, 5.00, 0, 0, 0, 5.10, 5.00, 4.99, '060', 0, 0, '04', 0, 0, 0, 0, '999');

insert into mv_nota_entrada (id_nota_ent, cod_filial, id_operacao, data_emissao, data_lancamento, sit, nat_bc_cred) values
    (1, 1, 3, '2026-11-02', '2026-11-03', 'A', '01'),
    (2, 1, 4, '2026-11-05', '2026-11-05', 'A', '01');

insert into mv_nota_entrada_itens (id_item, id_nota_ent, cod_filial, id_produto, cod_item, desc_item, quantidade, subtotal, total,
                                   cst_icms, icms_aliquota, icms_valor, cst_pis_cofins, pis_aliquota, pis_valor, cofins_aliquota, cofins_valor, pis_cofins_tipo_credito) values
    (1, 1, 1, 1, 'F-77', 'ARROZ T1 5KG', 20, 358.00, 358.00, '000', 18, 64.44, '50', 1.65, 5.91, 7.6, 27.21, '01'),
    (2, 1, 1, 2, 'F-78', 'FEIJAO CARIOCA 1KG', 30, 178.50, 178.50, '000', 18, 32.13, '50', 1.65, 2.95, 7.6, 13.57, '01'),
    (3, 2, 1, 3, 'F-90', 'OLEO SOJA 900ML', 12, 59.88, 59.88, '060', 0, 0, '73', 0, 0, 0, 0, null);

insert into est_movimentacao_avulsa (id_mv_avulsa, cod_filial, id_operacao) values (1, 1, 5);

insert into est_movimentacao (id_produto, cod_filial, id_mv_avulsa, data, tipo, quantidade, valor, total) values
    (3, 1, 1, '2026-11-18 08:00', 'S', -2, 5.10, null);

insert into vw_estoque_atual (id_produto, cod_filial, cod_produto, desc_produto, estoque, preco_compra, custo_contabil, preco_custo, preco_venda, icms_cst, sit, inativo) values
    (1, 1, '1001', 'Arroz Tipo 1 5kg', 17, 17.90, 18.50, 18.00, 24.90, '000', 'A', 'N'),
    (2, 1, '1002', 'Feijao Carioca 1kg', 18, 5.95, 6.20, 6.00, 8.90, '000', 'A', 'N'),
    (3, 1, '1003', 'Oleo de Soja 900ml', 0, 4.99, 5.10, 5.00, 7.90, '060', 'A', 'N');

insert into vw_perda_vendas (id_produto, cod_filial, cod_produto, desc_produto, data, quantidade, total) values
    (2, 1, '1002', 'Feijao Carioca 1kg', '2026-11-21 17:00', 1, 6.20);

-- Report 10: sales by operation and product, with its FR3 layout (a group per operation, its
-- subtotal and a grand total). Its filters: a period, a product (lookup) and a model (stored options).
insert into tab_relatorio (id_rel, cod_rel, cod_filial, desc_rel, report_nome, tela, favorito, compartilha_dados, mestre_detalhe,
                           data_in, data_al, sit, sql_rel, group_by, condicao_padrao, ordem_secundaria, report_arquivo) values
    (10, 101, 1, 'Vendas por Operacao', 'VendasOperacao.fr3', 'VENDAS_DIARIAS', 'S', 'N', 'N', '2026-01-05', '2026-10-01', 'A',
     'select op.desc_operacao as "Operacao", p.cod_produto as "Cod do Produto", p.desc_produto as "Produto",
       sum(i.quantidade) as "Quantidade", sum(i.total) as "Total"
from mv_venda v
join mv_venda_produto i on i.id_venda = v.id_venda and i.cod_filial = v.cod_filial
join est_produto p on p.id_produto = i.id_produto and p.cod_filial = i.cod_filial
join fis_tipo_operacao op on op.id_operacao = v.id_operacao
where v.cod_filial = @cod_filial
  and v.data::date between @datai and @dataf
  and (@cod_produto::text is null or p.cod_produto = @cod_produto::text)
  and (@modelo::text is null or v.modelo = @modelo::text);',
     'op.desc_operacao, p.cod_produto, p.desc_produto', 'coalesce(v.situacao, 1) = 1', 'op.desc_operacao, p.desc_produto', convert_to(
'<?xml version="1.0" encoding="utf-8"?>
<TfrxReport Version="6.0" ScriptText.Text="begin&#13;&#10;end.">
  <TfrxReportPage Name="Page1" PaperWidth="210" PaperHeight="297">
    <TfrxPageHeader Name="PageHeader1" Top="20" Height="20">
      <TfrxMemoView Name="HProduto" Left="0" Top="0" Width="200" Text="Produto"/>
      <TfrxMemoView Name="HQuantidade" Left="200" Top="0" Width="80" Text="Qtd."/>
      <TfrxMemoView Name="HTotal" Left="280" Top="0" Width="100" Text="Total (R$)"/>
    </TfrxPageHeader>
    <TfrxGroupHeader Name="GroupHeader1" Top="50" Height="20" Condition="fxRelatorioDados1.&quot;Operacao&quot;">
      <TfrxMemoView Name="GLabel" Left="0" Top="0" Width="80" Text="Operacao:"/>
      <TfrxMemoView Name="GValue" Left="80" Top="0" Width="200" Text="[fxRelatorioDados1.&quot;Operacao&quot;]"/>
    </TfrxGroupHeader>
    <TfrxMasterData Name="MasterData1" Top="80" Height="20" DataSetName="fxRelatorioDados1">
      <TfrxMemoView Name="MProduto" Left="0" Top="0" Width="200" DataField="Produto" DataSetName="fxRelatorioDados1"/>
      <TfrxMemoView Name="MQuantidade" Left="200" Top="0" Width="80" DataField="Quantidade" DataSetName="fxRelatorioDados1" DisplayFormat.FormatStr="%2.3n"/>
      <TfrxMemoView Name="MTotal" Left="280" Top="0" Width="100" DataField="Total" DataSetName="fxRelatorioDados1" DisplayFormat.FormatStr="%2.2m"/>
    </TfrxMasterData>
    <TfrxGroupFooter Name="GroupFooter1" Top="110" Height="20">
      <TfrxSysMemoView Name="GTotal" Left="280" Top="0" Width="100" Text="[SUM(&lt;fxRelatorioDados1.&quot;Total&quot;&gt;,MasterData1)]"/>
    </TfrxGroupFooter>
    <TfrxReportSummary Name="ReportSummary1" Top="140" Height="20">
      <TfrxSysMemoView Name="STotal" Left="280" Top="0" Width="100" Text="[SUM(&lt;fxRelatorioDados1.&quot;Total&quot;&gt;,MasterData1)]"/>
    </TfrxReportSummary>
  </TfrxReportPage>
</TfrxReport>', 'UTF8')),
    (11, 102, 2, 'Estoque por Produto', 'Estoque.fr3', '', 'N', 'S', 'N', '2026-02-01', null, 'A',
     'select ea.cod_produto as "Cod do Produto", ea.desc_produto as "Produto", ea.estoque as "Estoque"
from vw_estoque_atual ea
where ea.cod_filial = @cod_filial
  and (@cod_produto::text is null or ea.cod_produto = @cod_produto::text)',
     '', '', 'ea.desc_produto', convert_to('<TfrxReport/>', 'UTF8')),
    (12, 103, 2, 'Relatorio so da filial 2', 'Filial2.fr3', 'VENDAS_DIARIAS', 'N', 'N', 'N', '2026-02-01', null, 'A', 'select 1', '', '', '', convert_to('<TfrxReport/>', 'UTF8')),
    (13, 104, 1, 'Relatorio inativo', 'Inativo.fr3', 'VENDAS_DIARIAS', 'N', 'N', 'N', '2026-02-01', null, 'I', 'select 1', '', '', '', convert_to('<TfrxReport/>', 'UTF8'));

insert into tab_relatorio_filtro (id_rel_fil, id_rel, cod_rel_fil, desc_filtro, nome, origin, tipo, valor_padrao, obrigatorio, imprimir, ordem) values
    (101, 10, 1, 'Data inicial', 'datai', 'campo', 'D', null, 'S', 'S', '1'),
    (102, 10, 2, 'Data final', 'dataf', 'campo', 'D', null, 'S', 'S', '2'),
    (103, 10, 3, 'Produto', 'cod_produto', 'campo', 'T', null, 'N', 'S', '3'),
    (104, 10, 4, 'Modelo', 'modelo', 'campo', 'T', null, 'N', 'S', '4'),
    (111, 11, 1, 'Produto', 'cod_produto', 'campo', 'T', null, 'N', 'S', '1');

insert into tab_relatorio_filtro_opcao (id_rel_fil, display, value, ordem) values
    (104, 'NFC-e', '65', 1),
    (104, 'NF-e', '55', 2),
    (111, 'Cafe Torrado 500g', '2001', 1);
