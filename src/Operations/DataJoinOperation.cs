namespace OrchardCore.DataSources.Operations;
