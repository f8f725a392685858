#pragma warning disable 1591

namespace check_w32tm.My {
    
    
}
