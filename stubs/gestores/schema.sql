-- Stand-in for the store's Gestores database: only the tables and columns that VelsaNia's SQL reads.
-- vw_estoque_atual and vw_perda_vendas are views in the ERP; here they are plain tables.

create table tab_filial (
    cod_filial integer primary key,
    cnpj varchar(18)
);

create table tab_relatorio (
    id_rel integer primary key,
    cod_rel integer not null,
    cod_filial integer not null,
    desc_rel varchar(200),
    report_nome varchar(200),
    tela varchar(100),
    favorito char(1),
    compartilha_dados char(1),
    mestre_detalhe char(1),
    data_in timestamp,
    data_al timestamp,
    sit char(1),
    sql_rel text,
    group_by text,
    condicao_padrao text,
    ordem_secundaria text,
    report_arquivo bytea
);

create table tab_relatorio_detalhe (
    id_rel integer not null
);

create table tab_relatorio_filtro (
    id_rel_fil integer primary key,
    id_rel integer not null,
    cod_rel_fil integer,
    desc_filtro varchar(100),
    nome varchar(100),
    origin varchar(50),
    tipo varchar(20),
    valor_padrao varchar(100),
    obrigatorio char(1),
    imprimir char(1),
    ordem varchar(10)
);

create table tab_relatorio_filtro_opcao (
    id_rel_fil integer not null,
    display varchar(100),
    value varchar(100),
    ordem integer
);

create table est_produto (
    id_produto integer not null,
    cod_filial integer not null,
    cod_produto varchar(20),
    desc_produto varchar(200)
);

create table est_produto_preco (
    id_produto integer not null,
    cod_filial integer not null,
    custo_contabil numeric(15,4),
    preco_custo numeric(15,4),
    preco_compra numeric(15,4)
);

create table fis_tipo_operacao (
    id_operacao integer not null,
    cod_filial integer,
    desc_operacao varchar(100),
    tipo char(1),
    bonificacao char(1)
);

create table mv_venda (
    id_venda integer not null,
    cod_filial integer not null,
    id_operacao integer,
    data timestamp,
    data_envio timestamp,
    modelo varchar(2),
    situacao integer,
    tipo_venda char(1),
    cfop varchar(4)
);

create table mv_venda_produto (
    id_venda integer not null,
    cod_filial integer not null,
    id_produto integer,
    situacao integer,
    cfop varchar(4),
    quantidade numeric(15,4),
    total numeric(15,2),
    p_contabil numeric(15,4),
    p_custo numeric(15,4),
    p_compra numeric(15,4),
    icms_cst varchar(3),
    icms_aliq numeric(7,2),
    icms_valor numeric(15,2),
    pis_cofins_cst varchar(2),
    pis_aliq numeric(7,4),
    pis_valor numeric(15,2),
    cofins_aliq numeric(7,4),
    cofins_valor numeric(15,2),
    credito_natureza varchar(3)
);

create table mv_nota_saida (
    id_nota_saida integer not null,
    cod_filial integer not null,
    id_operacao integer,
    data_emissao date,
    data_saida date,
    ind_oper char(1),
    sit_doc varchar(2)
);

create table mv_nota_saida_itens (
    id_nota_saida integer not null,
    cod_filial integer not null,
    id_produto integer,
    cfop varchar(4),
    quantidade numeric(15,4),
    valor_total numeric(15,2),
    ipi_valor numeric(15,2),
    st_valor numeric(15,2),
    frete numeric(15,2),
    seguro numeric(15,2),
    despesas numeric(15,2),
    vfcpst numeric(15,2),
    p_contabil numeric(15,4),
    p_custo numeric(15,4),
    p_compra numeric(15,4),
    cst_csosn varchar(3),
    icms_aliquota numeric(7,2),
    icms_valor numeric(15,2),
    pis_cofins_cst varchar(2),
    pis_aliquota numeric(7,4),
    pis_valor numeric(15,2),
    cofins_aliquota numeric(7,4),
    cofins_valor numeric(15,2),
    credito_natureza varchar(3)
);

create table mv_nota_entrada (
    id_nota_ent integer not null,
    cod_filial integer not null,
    id_operacao integer,
    data_emissao date,
    data_lancamento date,
    sit char(1),
    nat_bc_cred varchar(3)
);

create table mv_nota_entrada_itens (
    id_item integer not null,
    id_nota_ent integer not null,
    cod_filial integer not null,
    id_produto integer,
    cod_item varchar(20),
    desc_item varchar(200),
    quantidade numeric(15,4),
    subtotal numeric(15,2),
    total numeric(15,2),
    cst_icms varchar(3),
    icms_aliquota numeric(7,2),
    icms_valor numeric(15,2),
    cst_pis_cofins varchar(2),
    pis_aliquota numeric(7,4),
    pis_valor numeric(15,2),
    cofins_aliquota numeric(7,4),
    cofins_valor numeric(15,2),
    pis_cofins_tipo_credito varchar(3)
);

create table est_movimentacao_avulsa (
    id_mv_avulsa integer not null,
    cod_filial integer not null,
    id_operacao integer
);

create table est_movimentacao (
    id_produto integer not null,
    cod_filial integer not null,
    id_mv_avulsa integer,
    data timestamp,
    tipo char(1),
    quantidade numeric(15,4),
    valor numeric(15,4),
    total numeric(15,2)
);

create table vw_estoque_atual (
    id_produto integer not null,
    cod_filial integer not null,
    cod_produto varchar(20),
    desc_produto varchar(200),
    estoque numeric(15,4),
    preco_compra numeric(15,4),
    custo_contabil numeric(15,4),
    preco_custo numeric(15,4),
    preco_venda numeric(15,4),
    icms_cst varchar(3),
    sit char(1),
    inativo char(1)
);

create table vw_perda_vendas (
    id_produto integer not null,
    cod_filial integer not null,
    cod_produto varchar(20),
    desc_produto varchar(200),
    data timestamp,
    quantidade numeric(15,4),
    total numeric(15,2)
);
