/*
 * Pairs a VirtFusion user id with its list of relation strings.
 */
using System.Collections.Generic;

#nullable enable

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

public sealed record VirtFusionUser(
    int Id,
    IReadOnlyList<string> RelationStrings);
