/*
 * Defines one internal enum of five states, visible only within this assembly.
 */
namespace DravoLin;

/// <summary>
/// No values are set, so they number from zero with Abrindo as the default.
/// </summary>
internal enum EstadoSessao { Abrindo, Carregando, Jogando, Reconectando, Erro }
