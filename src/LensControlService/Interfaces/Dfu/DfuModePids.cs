/*
 * Six integer camera identifiers, held in one static read-only field exposed as IEnumerable.
 */
using System.Collections.Generic;

namespace LensControlService.Interfaces.Dfu;

public static class DfuModePids
{

    public static readonly IEnumerable<int> Cameras = [
        37527,
        37521,
        37555,
        37557,
        37538,
        37400
    ];
}
