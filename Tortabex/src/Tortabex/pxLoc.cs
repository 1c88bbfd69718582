namespace Tortabex;

/// <summary>
/// Messages of the Image to Blocks surface checks, looked up by their key; a key without a
/// message is shown as its words.
/// </summary>
internal static class pxLoc
{
    private static readonly Dictionary<string, string> Messages = new()
    {
        ["solida_e_\u00fanicamente_planos_y_c\u00edlindricos_en_esta_versi\u00f3n"] = "Only planar and cylindrical faces are supported in this version.",
        ["la_cara_es_menor_que_la_tolerancia"] = "The face is smaller than Revit's tolerance.",
        ["una_arista_de_borde_no_produce_segmentos"] = "A boundary edge of the face produced no segments.",
        ["el_borde_de_la_cara_cruza_ambas_direcciones"] = "The face boundary runs in both directions across the image.",
        ["el_muestreo_de_la_frontera_excede_la_tolerancia"] = "Sampling the face boundary exceeded the tolerance.",
        ["la_cara_requiere_demasiadas_teselaciones"] = "The face needs too many tessellations.",
        ["la_malla_no_pertenece_a_la_cara"] = "The mesh does not lie on the face.",
        ["la_prueba_de_intersecci\u00f3n_excedi\u00f3_el_presupuesto_de_esta_revisi\u00f3n"] = "The overlap check exceeded its budget.",
        ["la_ubicaci\u00f3n_del_texto_no_pertenece_a_la_cara"] = "The block's position does not lie on the face.",
        ["las_celdas_de_la_cuadr\u00edcula_o_del_texto_se_intersecan"] = "Grid cells or blocks intersect each other.",
        ["las_p_xeles_ocultan_el_extruido_de_fondo"] = "The pixels hide the background extrusion.",
        ["revit_rechaz\u00f3_el_s\u00f3lido_del_texto"] = "Revit rejected the block's solid.",
    };

    internal static string Frame(string key) =>
        Messages.TryGetValue(key, out string message) ? message : key.Replace('_', ' ');
}
