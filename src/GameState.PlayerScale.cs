/*
 * Supports a player scaling effect: it reads the player condition's hold flag, lowers and nudges
 * the primary camera on each update while a shrink effect runs, and puts scale and camera height
 * back when the effect stops. ApplyCameraHeight caches the camera's starting Y in _originalCameraY
 * the first time it can. On each call it works out a downward offset from _targetScale, blends
 * that with an aiming offset through _aimBlend, and pulls the camera along a smoothed
 * camera-to-player direction kept in _aimForwardX, _aimForwardZ and _aimZoomOffset. StopScale is
 * the teardown path: it calls RestoreScale and RestoreCameraHeight while their cached originals
 * still exist, then clears the scale, camera and aim state. Calls into game objects (Call,
 * GetField, type-definition lookups) are wrapped in try/catch throughout, so a missing member
 * skips a step instead of throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using REFrameworkNET;
using REFrameworkNET.Attributes;
using RE3DotNet_CC;
using ValueType = REFrameworkNET.ValueType;

namespace RE3DotNet_CC {
    /// <summary>
    /// Manages game state and provides methods to interact with the game
    /// </summary>
    public partial class GameState {
        /// <summary>
        /// Attempts to read `IsHold` from the current PlayerCondition object.
        /// Returns null when not available.
        /// </summary>
        private bool? TryGetConditionHold()
        {
            // result starts as null, so any path that fails to read the flag reports "unknown"
            // rather than false.
            bool? result = null;
            try
            {
                // The condition is refreshed only when nothing is cached; the second check covers
                // a refresh that still finds no condition.
                if (_currentPlayerCondition == null) UpdatePlayerCondition();
                if (_currentPlayerCondition == null) return null;

                var pc = _currentPlayerCondition as ManagedObject;
                if (pc == null) return null;

                try
                {
                    // The property getter is tried first. If the call or Convert.ToBoolean throws,
                    // result stays null and the field fallback below runs.
                    var val = pc.Call("get_IsHold");
                    if (val != null) result = Convert.ToBoolean(val);
                }
                catch (Exception) { }

                if (!result.HasValue)
                {
                    try
                    {
                        // Tries the auto-property backing field name first, then a plain field
                        // called IsHold; the first one that exists is converted.
                        var f = pc.GetField("<IsHold>k__BackingField") ?? pc.GetField("IsHold");
                        if (f != null) result = Convert.ToBoolean(f);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // Returns true or false when either source could be read and converted, and null when
            // neither could.
            return result;
        }
        
        /// <summary>
        /// Apply camera height only when in scaled down mode (call only from scaling update loop)
        /// </summary>
        public void ApplyCameraHeight()
        {
            // Camera lowering applies only to an active shrink: giant mode and the ladder and
            // motion pauses leave the camera untouched, as does a game that is not ready or a
            // missing player manager.
            if (!_scaleActive || _isGiant || _scalePausedForLadder || _scalePausedForMotion) return;
            // Only proceed if game is ready and we have valid references
            if (!_isGameReady || _playerManager == null) return;

            // If we haven't cached the original camera Y yet and we have run the checks above,
            // attempt a late/opportunistic capture of the camera Y.
            if (!_originalCameraY.HasValue)
            {
                // Late capture of the baseline Y. The camera's own get_Transform is tried first,
                // then the transform of its owner game object (ownerGameObject field, then
                // get_GameObject). Any exception is logged and the capture simply stays empty.
                try
                {
                    var cam = GetPrimaryCamera();
                    if (cam != null)
                    {
                        var camObj = cam as ManagedObject;
                        if (camObj != null)
                        {
                            var tdef = camObj.GetTypeDefinition();
                            ManagedObject? tf = null;
                            // FindMethod/FindField are checked before calling, so members the
                            // camera type lacks are never invoked.
                            if (tdef?.FindMethod("get_Transform") != null)
                                tf = camObj.Call("get_Transform") as ManagedObject;
                            if (tf == null)
                            {
                                object? owner = null;
                                if (tdef?.FindField("ownerGameObject") != null)
                                    owner = camObj.GetField("ownerGameObject");
                                if (owner == null && tdef?.FindMethod("get_GameObject") != null)
                                    owner = camObj.Call("get_GameObject");

                                if (owner != null)
                                {
                                    var owned = owner as ManagedObject;
                                    if (owned != null)
                                        tf = owned.Call("get_Transform") as ManagedObject;
                                }
                            }
                            if (tf != null)
                            {
                                var posObj = tf.Call("get_Position");
                                if (posObj != null)
                                {
                                    var vpos = posObj as ValueType;
                                    if (vpos != null)
                                    {
                                        // Index 1 is the Y component; the same code reads X and Z
                                        // later as indices 0 and 2. If get_Item returns null, a
                                        // direct cast to via.vec3 is tried instead.
                                        var yObj = vpos.Call("get_Item", 1);
                                        if (yObj != null)
                                            _originalCameraY = Convert.ToSingle(yObj);
                                        else
                                        {
                                            try
                                            {
                                                var casted = vpos as via.vec3;
                                                if (casted != null) _originalCameraY = casted.y;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogInfo($"GameState: Error getting camera Y in ApplyCameraHeight: {ex.Message}");
                }

                // Without a baseline the method cannot lower the camera, so it returns. The
                // warning is written once per run of failures, and the flag is cleared below as
                // soon as a baseline exists, so a later failure warns again.
                if (!_originalCameraY.HasValue)
                {
                    if (!_cameraHeightAdjustmentLogged)
                    {
                        LogWarning("GameState: ApplyCameraHeight called but _originalCameraY is null - camera may not be available");
                        _cameraHeightAdjustmentLogged = true;
                    }
                    return;
                }
            }
            
            // Reset logging flag when we successfully proceed
            _cameraHeightAdjustmentLogged = false;
            
            try
            {
                // The camera and its transform are looked up again on every call from the current
                // primary camera; nothing from the baseline capture is reused except the Y value.
                var cameraObj = GetPrimaryCamera();
                if (cameraObj == null)
                {
                    return; // Don't log every time - too spammy
                }
                
                // Get the camera object for accessing methods
                var camObj = cameraObj as ManagedObject;
                if (camObj == null)
                {
                    return; // Don't log every time
                }
                
                // Get the Transform component directly from the camera
                ManagedObject? transformObj = null;
                try
                {
                    var camType = camObj.GetTypeDefinition();
                    if (camType?.FindMethod("get_Transform") != null)
                    {
                        transformObj = camObj.Call("get_Transform") as ManagedObject;
                    }
                }
                catch { }
                
                // Fallback: Try ownerGameObject or GameObject
                if (transformObj == null && _isGameReady && _playerManager != null)
                {
                    try
                    {
                        object? ownerObj = null;
                        try
                        {
                            var camType = camObj.GetTypeDefinition();
                            if (camType?.FindField("ownerGameObject") != null)
                            {
                                ownerObj = camObj.GetField("ownerGameObject");
                            }
                        }
                        catch { }
                        
                        if (ownerObj == null)
                        {
                            try
                            {
                                var camType = camObj.GetTypeDefinition();
                                if (camType?.FindMethod("get_GameObject") != null)
                                {
                                    ownerObj = camObj.Call("get_GameObject");
                                }
                            }
                            catch { }
                        }
                        
                        if (ownerObj != null)
                        {
                            var ownerManagedObj = ownerObj as ManagedObject;
                            if (ownerManagedObj != null)
                            {
                                transformObj = ownerManagedObj.Call("get_Transform") as ManagedObject;
                            }
                        }
                    }
                    catch { }
                }
                
                // The transform error is logged only once, guarded by _cameraTransformErrorLogged,
                // which StopScale does not clear.
                if (transformObj == null)
                {
                    if (!_cameraTransformErrorLogged)
                    {
                        LogError("GameState: Could not get camera transform in ApplyCameraHeight");
                        _cameraTransformErrorLogged = true;
                    }
                    return;
                }
                
                // If the transform gives no position, the position of the first entry of
                // get_Joints is used, read as a System.Array.
                var transformPos = transformObj.Call("get_Position");
                if (transformPos == null)
                {
                    // Try alternative method using joints (same as ModifyPlayerScale)
                    try
                    {
                        var joints = transformObj.Call("get_Joints");
                        if (joints != null)
                        {
                            var jointsArray = joints as System.Array;
                            if (jointsArray != null && jointsArray.Length > 0)
                            {
                                var firstJoint = jointsArray.GetValue(0);
                                if (firstJoint != null)
                                {
                                    var jointManagedObj = firstJoint as ManagedObject;
                                    if (jointManagedObj != null)
                                    {
                                        transformPos = jointManagedObj.Call("get_Position");
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                
                if (transformPos == null) return; // Don't log every time
                
                // Get current camera Y from actual game state
                var currentCameraY = _originalCameraY.Value; // Start with cached value
                // currentCameraY starts at the cached baseline. Each later reader (vec3 cast, then
                // .NET property "y") runs only while the value still equals that baseline, so the
                // baseline is what remains if every read fails. The offset below is subtracted
                // from this live reading, not from _originalCameraY.
                try
                {
                    var posValueType = transformPos as ValueType;
                    if (posValueType != null)
                    {
                        // Try get_Item(1) for vec3 Y component
                        try
                        {
                            var yObj = posValueType.Call("get_Item", 1) ?? posValueType.Call("Get", 1);
                            if (yObj != null)
                            {
                                currentCameraY = Convert.ToSingle(yObj);
                            }
                        }
                        catch { }
                        
                        // Alternative: Try cast to via.vec3
                        if (currentCameraY == _originalCameraY.Value)
                        {
                            try
                            {
                                var vec3Obj = posValueType as via.vec3;
                                if (vec3Obj != null)
                                {
                                    currentCameraY = vec3Obj.y;
                                }
                            }
                            catch { }
                        }
                        
                        // Alternative: Try property access
                        if (currentCameraY == _originalCameraY.Value)
                        {
                            var posYProp = posValueType.GetType().GetProperty("y", BindingFlags.Public | BindingFlags.Instance);
                            if (posYProp != null)
                            {
                                currentCameraY = Convert.ToSingle(posYProp.GetValue(posValueType));
                            }
                        }
                    }
                    else
                    {
                        // Try as ManagedObject
                        var posManagedObj = transformPos as ManagedObject;
                        if (posManagedObj != null)
                        {
                            var yObj = posManagedObj.Call("get_y") ?? posManagedObj.Call("get_Y");
                            if (yObj != null)
                            {
                                currentCameraY = Convert.ToSingle(yObj);
                            }
                        }
                    }
                }
                catch { }
                
                // Lower camera based on scale target (no tank/rollback)
                float scaleFactor = 1.0f - _targetScale;
                float baseYOffset = 0.40f;
                float scaleBasedOffset = scaleFactor * 0.7f;
                float totalYOffset = baseYOffset + scaleBasedOffset;
                
                bool isAiming = IsPlayerAiming();
                // This caps the offset used while fully aiming: with totalYOffset 0.75, Min(0.15,
                // 0.08) gives 0.08, so the camera sits much less far down when aiming.
                float maxHorizontalOffset = Math.Min(totalYOffset * 0.2f, 0.08f);
                float aimTarget = isAiming ? 1.0f : 0.0f;
                // Exponential smoothing of 5% of the remaining gap per call. Starting from 0 with
                // aiming held, _aimBlend is 0.05 after one call and about 0.51 after fourteen. It
                // falls back toward 0 at the same rate when aiming stops.
                _aimBlend += (aimTarget - _aimBlend) * 0.05f;

                // Blend the vertical offset toward the smaller aiming offset
                float effectiveYOffset = totalYOffset * (1.0f - _aimBlend) + maxHorizontalOffset * _aimBlend;

                // Worked example: totalYOffset 0.75, maxHorizontalOffset 0.08 and _aimBlend 0.5
                // give effectiveYOffset 0.415. A camera currently at Y 1.6 is then set to Y 1.185.
                float computedCameraY = currentCameraY - effectiveYOffset;

                try
                {
                    
                    // Capture original camera XZ position and current player pos BEFORE modifying
                    float camX = 0f, camZ = 0f;
                    // X and Z are read from the same position the Y came from. Zero is treated as
                    // "not read yet", so each later reader (vec3 cast, then .NET properties) runs
                    // while a coordinate is still exactly 0. If every read fails, 0 is used.
                    var currentPosValueType = transformPos as ValueType;
                    if (currentPosValueType != null)
                    {
                        try
                        {
                            var xObj = currentPosValueType.Call("get_Item", 0) ?? currentPosValueType.Call("Get", 0);
                            if (xObj != null) camX = Convert.ToSingle(xObj);
                            var zObj = currentPosValueType.Call("get_Item", 2) ?? currentPosValueType.Call("Get", 2);
                            if (zObj != null) camZ = Convert.ToSingle(zObj);
                        }
                        catch { }

                        if (camX == 0f || camZ == 0f)
                        {
                            try
                            {
                                var vec3Obj = currentPosValueType as via.vec3;
                                if (vec3Obj != null)
                                {
                                    if (camX == 0f) camX = vec3Obj.x;
                                    if (camZ == 0f) camZ = vec3Obj.z;
                                }
                            }
                            catch { }
                        }

                        if (camX == 0f || camZ == 0f)
                        {
                            try
                            {
                                var px = currentPosValueType.GetType().GetProperty("x", BindingFlags.Public | BindingFlags.Instance);
                                if (px != null && camX == 0f) camX = Convert.ToSingle(px.GetValue(currentPosValueType));
                                var pz = currentPosValueType.GetType().GetProperty("z", BindingFlags.Public | BindingFlags.Instance);
                                if (pz != null && camZ == 0f) camZ = Convert.ToSingle(pz.GetValue(currentPosValueType));
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // For a reference-object position, X and Z come from get_x/get_X and
                        // get_z/get_Z.
                        var managedObj = transformPos as ManagedObject;
                        if (managedObj != null)
                        {
                            var xm = managedObj.Call("get_x") ?? managedObj.Call("get_X");
                            var zm = managedObj.Call("get_z") ?? managedObj.Call("get_Z");
                            if (xm != null) camX = Convert.ToSingle(xm);
                            if (zm != null) camZ = Convert.ToSingle(zm);
                        }
                    }

                    // Get player position (used to compute aim direction)
                    float playerX = 0f, playerZ = 0f;
                    bool aimDirectionValid = false;
                    try
                    {
                        // Falls back to looking up the offline.PlayerManager singleton by name if
                        // no manager is cached.
                        var pm = _playerManager ?? API.GetManagedSingleton("offline.PlayerManager");
                        if (pm != null)
                        {
                            var pmObj = pm as ManagedObject;
                            if (pmObj != null)
                            {
                                var cur = pmObj.Call("get_CurrentPlayer");
                                if (cur != null)
                                {
                                    var curObj = cur as ManagedObject;
                                    if (curObj != null)
                                    {
                                        var curTransform = curObj.Call("get_Transform");
                                        if (curTransform != null)
                                        {
                                            var curTransformObj = curTransform as ManagedObject;
                                            if (curTransformObj != null)
                                            {
                                                var curPos = curTransformObj.Call("get_Position");
                                                if (curPos != null)
                                                {
                                                    var cpVal = curPos as ValueType;
                                                    if (cpVal != null)
                                                    {
                                                        // Position components are in world units
                                                        var pxObj = cpVal.Call("get_Item", 0) ?? cpVal.Call("Get", 0);
                                                        var pzObj = cpVal.Call("get_Item", 2) ?? cpVal.Call("Get", 2);
                                                        if (pxObj != null) playerX = Convert.ToSingle(pxObj);
                                                        if (pzObj != null) playerZ = Convert.ToSingle(pzObj);
                                                        // The flag is set once a value-type position exists,
                                                        // even if a component read returned null. In that
                                                        // case the missing coordinate stays 0 in the
                                                        // direction below.
                                                        aimDirectionValid = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Compute normalized camera->player XZ direction
                    float dirX = 0f, dirZ = 0f;
                    bool hasAimDirection = false;
                    if (aimDirectionValid)
                    {
                        // Direction from camera to player on the ground plane, normalised.
                        // Example: camera at (0, 0) and player at (3, 4) give (0.6, 0.8). Lengths
                        // of 0.001 or less are skipped, so no near-zero division happens.
                        dirX = playerX - camX;
                        dirZ = playerZ - camZ;
                        float dirLen = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
                        if (dirLen > 0.001f)
                        {
                            dirX /= dirLen;
                            dirZ /= dirLen;
                            hasAimDirection = true;
                        }
                    }

                    // The stored forward vector moves 5% toward the new direction and is then
                    // renormalised. Right after StopScale it is (0, 0): one step gives 0.05·dir,
                    // which normalises straight to dir, so the first valid direction is adopted at
                    // once.
                    if (hasAimDirection)
                    {
                        // Slowly update smoothed aim forward vector
                        _aimForwardX += (dirX - _aimForwardX) * 0.05f;
                        _aimForwardZ += (dirZ - _aimForwardZ) * 0.05f;
                        // Normalize smoothed vector
                        var flen = (float)Math.Sqrt(_aimForwardX * _aimForwardX + _aimForwardZ * _aimForwardZ);
                        if (flen > 0.001f)
                        {
                            _aimForwardX /= flen;
                            _aimForwardZ /= flen;
                        }
                        else
                        {
                            // When the smoothed vector nearly cancels out (for example the new
                            // direction is exactly opposite the stored one), it snaps to the raw
                            // direction instead of dividing by a tiny length.
                            _aimForwardX = dirX;
                            _aimForwardZ = dirZ;
                        }
                    }

                    // Decide target aim offset only when a valid direction is available
                    float aimTargetOffset = 0f;
                    // The pull toward the player grows with both shrink and aiming. At scaleFactor
                    // 0.5, aimZoomScale is 0.18 + 0.075 = 0.255; with _aimBlend 0.5 the target is
                    // about 0.13 world units. Without a valid direction the target is 0.
                    if (hasAimDirection)
                    {
                        float aimZoomScale = 0.18f + scaleFactor * 0.15f;
                        aimTargetOffset = aimZoomScale * _aimBlend;
                    }

                    // Smooth interpolation of the horizontal aim offset
                    _aimZoomOffset += (aimTargetOffset - _aimZoomOffset) * 0.05f;

                    // Apply offset along the (reverse) aim direction: move camera toward the player (add offset)
                    if (Math.Abs(_aimZoomOffset) > 0.0001f && hasAimDirection)
                    {
                        // Adding the camera-to-player vector moves the camera toward the player by
                        // _aimZoomOffset. The offset keeps decaying at 5% per call even on calls
                        // where no direction was found, but it is only applied when one exists.
                        camX += _aimForwardX * _aimZoomOffset;
                        camZ += _aimForwardZ * _aimZoomOffset;
                    }

                    // Create vector3 with adjusted position (same pattern as joint adjustments)
                    var positionVector3 = ValueType.New<via.vec3>();
                    // The new position keeps the live X and Z (plus any aim pull) and takes the
                    // lowered Y computed above.
                    positionVector3.x = camX;
                    positionVector3.y = computedCameraY;
                    positionVector3.z = camZ;
                    
                    // Apply to camera transform
                    transformObj.Call("set_Position", positionVector3);

                    // Also try to update joint positions (to match cutscene skeleton behavior)
                    try
                    {
                        // The same position is also pushed to the first joint, read here through
                        // get_Item or Get. The setters set_Position, setPosition and
                        // setPositionOffset are tried in that order, each only if the previous one
                        // threw.
                        var joints = transformObj.Call("get_Joints");
                        if (joints != null)
                        {
                            var jointsObj = joints as ManagedObject;
                            if (jointsObj != null)
                            {
                                object? firstJoint = null;
                                try { firstJoint = jointsObj.Call("get_Item", 0); } catch { }
                                if (firstJoint == null)
                                {
                                    try { firstJoint = jointsObj.Call("Get", 0); } catch { }
                                }

                                if (firstJoint != null)
                                {
                                    var firstJointObj = firstJoint as ManagedObject;
                                    if (firstJointObj != null)
                                    {
                                        // Attempt to set the same position vector on the joint
                                        try { firstJointObj.Call("set_Position", positionVector3); } catch 
                                        {
                                            try { firstJointObj.Call("setPosition", positionVector3); } catch 
                                            {
                                                try { firstJointObj.Call("setPositionOffset", positionVector3); } catch { }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError($"GameState: Error setting joint position - {ex.Message}");
                    }
                    
                    try
                    {
                        // Verify the position was set by reading it back
                        var verifyPos = transformObj.Call("get_Position");
                        if (verifyPos != null)
                        {
                            var verifyPosValue = verifyPos as ValueType;
                            if (verifyPosValue != null)
                            {
                                var verifyY = verifyPosValue.Call("get_Item", 1) ?? 
                                             verifyPosValue.Call("Get", 1);
                                if (verifyY != null)
                                {
                                    var readbackY = Convert.ToSingle(verifyY);
                                    if (Math.Abs(readbackY - computedCameraY) > 0.01f)
                                    {
                                     }
                                }
                            }
                        }
                    }
                    catch { }
                    
                    // A successful adjustment lets the missing-camera warning be logged again
                    if (_cameraHeightAdjustmentLogged)
                    {
                        _cameraHeightAdjustmentLogged = false;
                    }
                }
                catch (Exception ex)
                {
                    // Inner handler: a failure while building or writing the new position. The
                    // outer handler below covers failures during camera and transform lookup; both
                    // log the same text.
                    LogError($"GameState: Error adjusting camera height - {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error adjusting camera height - {ex.Message}");
            }
        }
        
        /// <summary>
        /// Restores the original camera height (call when scaling is disabled or resetting)
        /// </summary>
        private void RestoreCameraHeight()
        {
            // Needs both the cached baseline Y and a camera transform in _cameraTransform; without
            // either it does nothing.
            if (!_originalCameraY.HasValue || _cameraTransform == null) return;
            
            try
            {
                var cameraObj = _cameraTransform as ManagedObject;
                if (cameraObj == null) return;
                
                // The position is read again so that only Y changes; X and Z are kept as they are
                // now.
                var posObj = cameraObj.Call("get_Position");
                if (posObj == null) return;
                
                try
                {
                    // Get current X and Z values
                    float currentX = 0f, currentZ = 0f;
                    
                    var posValueType = posObj as ValueType;
                    if (posValueType != null)
                    {
                        try
                        {
                            // X and Z are read as public .NET fields, lowercase first and then
                            // uppercase, through System.Reflection on the wrapper type.
                            var xField = posValueType.GetType().GetField("x", BindingFlags.Public | BindingFlags.Instance) ?? 
                                        posValueType.GetType().GetField("X", BindingFlags.Public | BindingFlags.Instance);
                            if (xField != null)
                            {
                                currentX = Convert.ToSingle(xField.GetValue(posValueType));
                            }
                            
                            var zField = posValueType.GetType().GetField("z", BindingFlags.Public | BindingFlags.Instance) ?? 
                                        posValueType.GetType().GetField("Z", BindingFlags.Public | BindingFlags.Instance);
                            if (zField != null)
                            {
                                currentZ = Convert.ToSingle(zField.GetValue(posValueType));
                            }
                        }
                        catch { }
                    }
                    
                    // Fallback: Try ManagedObject methods for x and z
                    var posManagedObj = posObj as ManagedObject;
                    // The reference-object fallback runs only while a coordinate is still exactly
                    // 0, which is treated as "not read".
                    if (posManagedObj != null && (currentX == 0f || currentZ == 0f))
                    {
                        var x = posManagedObj.Call("get_x") ?? posManagedObj.Call("get_X");
                        var z = posManagedObj.Call("get_z") ?? posManagedObj.Call("get_Z");
                        if (x != null) currentX = Convert.ToSingle(x);
                        if (z != null) currentZ = Convert.ToSingle(z);
                    }
                    
                    // Create restored position vector3 with original Y
                    var restorePosVector3 = ValueType.New<via.vec3>();
                    // Because the current X and Z are kept, any sideways aim pull applied by
                    // ApplyCameraHeight stays; only the height returns to the cached baseline.
                    restorePosVector3.x = currentX;
                    restorePosVector3.y = _originalCameraY.Value; // Restore original Y coordinate
                    restorePosVector3.z = currentZ;
                    
                    cameraObj.Call("set_Position", restorePosVector3);
                    LogInfo($"GameState: Restored camera Y position to {_originalCameraY.Value}");
                }
                catch (Exception ex)
                {
                    LogError($"GameState: Error restoring camera height - {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error restoring camera height - {ex.Message}");
            }
        }
        
        /// <summary>
        /// Restores original scale
        /// </summary>
        private void RestoreScale()
        {
            // Without a recorded original scale there is nothing to restore to, so the player
            // transform is not even looked up.
            if (!_originalScale.HasValue) return;
            
            var playerTransform = GetPlayerTransform();
            if (playerTransform == null) return;
            
            try
            {
                var transform = playerTransform as ManagedObject;
                if (transform == null) return;
                
                // The root transform is handled here because RestoreAllChildrenRecursive touches
                // only descendants, never the transform it is given.
                RestoreScaleToTransform(transform);
                
                RestoreAllChildrenRecursive(transform);
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error restoring scale - {ex.Message}");
            }
        }
        
        /// <summary>
        /// Stops the scaling effect entirely and restores original values
        /// </summary>
        public void StopScale()
        {
            // Check if scaling is even active - if not, return early
            if (!_scaleActive && !_originalScale.HasValue)
            {
                // Returns only when the effect is inactive and no original scale is stored. An
                // active effect without a stored scale still gets all its state reset below.
                return;
            }
            
            // Both restore calls must run before _originalScale and _originalCameraY are cleared
            // below, since each reads its cached value.
            if (_originalScale.HasValue)
            {
                LogInfo($"GameState: Stopping scale effect, restoring scale to {_originalScale}");
                RestoreScale();
            }
            
            // Also restore camera height if it was adjusted
            if (_originalCameraY.HasValue && _cameraTransform != null)
            {
                // This repeats RestoreCameraHeight's own guard, so the call is made only when it
                // can act.
                RestoreCameraHeight();
            }
            
            _originalScale = null;
            _scaleTimer = -1f; // Mark as inactive
            _scaleRequestId = 0; // Reset request ID
            // The integer and string request IDs are cleared together; afterwards
            // GetScaleRequestId returns 0 and GetScaleRequestID returns null.
            _scaleRequestID = null; // Reset request ID
            _scaleWasPaused = false;
            _scaleResumeDelay = 0f;
            _scalePausedForLadder = false;
            _scalePausedForMotion = false;
            // _targetScale returns to 1, so a later camera pass with no new target computes
            // scaleFactor 0 and only the fixed 0.40 offset.
            _targetScale = 1f;
            _isGiant = false;
            _scaleActive = false;
            // Clearing the baseline makes the next ApplyCameraHeight capture a fresh camera Y
            // instead of reusing this one.
            _originalCameraY = null; // Reset camera Y cache
            _cameraTransform = null; // Reset camera transform
            // Reset aim zoom state
            _aimZoomOffset = 0f;
            // Zeroing the aim state means the next effect starts with no camera pull and no aim
            // blend, and it adopts the first valid direction immediately.
            _aimForwardX = 0f;
            _aimForwardZ = 0f;
            _aimBlend = 0f;
        }
        
        /// <summary>
        /// Recursively restores scale on all child transforms
        /// </summary>
        private void RestoreAllChildrenRecursive(ManagedObject transformObj)
        {
            try
            {
                // Walks the hierarchy as a linked structure: get_Child gives the first child and
                // get_Next each following sibling. Each child is restored and then recursed into
                // depth-first, so recursion depth equals hierarchy depth.
                var childResult = transformObj.Call("get_Child");
                if (childResult == null) return;
                
                // Convert to ManagedObject if needed
                ManagedObject? firstChild = childResult as ManagedObject;
                if (firstChild == null) return;
                
                var currentChild = firstChild;
                // A null or non-object get_Next ends the sibling chain. Each nested call catches
                // its own exceptions, so a failure deep in one branch stops only that call's
                // remaining siblings, not its parent's loop.
                while (currentChild != null)
                {
                    RestoreScaleToTransform(currentChild);
                    RestoreAllChildrenRecursive(currentChild);
                    
                    var nextResult = currentChild.Call("get_Next");
                    if (nextResult == null)
                    {
                        break;
                    }
                    currentChild = nextResult as ManagedObject;
                    if (currentChild == null)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Restores original scale to a transform
        /// </summary>
        private void RestoreScaleToTransform(ManagedObject transformObj)
        {
            try
            {
                // The scale may come back as a reference object or a value type, and each is
                // written back differently. A null scale leaves the transform as it is.
                var scaleObj = transformObj.Call("get_LocalScale");
                if (scaleObj == null) 
                {
                    return;
                }
                
                // Try ManagedObject first
                var scaleVec = scaleObj as ManagedObject;
                if (scaleVec != null)
                {
                    // The stored original is a single value applied to all three axes, so the
                    // restore always gives a uniform scale.
                    if (_originalScale.HasValue)
                    {
                        scaleVec.Call("set_x", _originalScale.Value);
                        scaleVec.Call("set_y", _originalScale.Value);
                        scaleVec.Call("set_z", _originalScale.Value);
                    }
                    // The modified scale object is passed back through set_LocalScale so the
                    // transform picks up the new components.
                    transformObj.Call("set_LocalScale", scaleVec);
                    return;
                }
                
                // If not ManagedObject, try ValueType
                var scaleVal = scaleObj as ValueType;
                if (scaleVal != null)
                {
                    try
                    {
                        // For value-type scales a fresh via.vec3 is built and written, rather than
                        // editing the returned copy. RestoreScale checks _originalScale before
                        // reaching here, so on that path all three components are set.
                        var originalVec3 = ValueType.New<via.vec3>();
                        if (_originalScale.HasValue)
                        {
                            originalVec3.x = _originalScale.Value;
                            originalVec3.y = _originalScale.Value;
                            originalVec3.z = _originalScale.Value;
                        }
                        transformObj.Call("set_LocalScale", originalVec3);
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Gets the current scaling request ID (0 if none)
        /// </summary>
        public int GetScaleRequestId()
        {
            // Integer form of the request ID; 0 once StopScale has run.
            return _scaleRequestId;
        }
        
        /// <summary>
        /// Gets the current scaling request ID string (null if none)
        /// </summary>
        public string? GetScaleRequestID()
        {
            // String form of the request ID; null once StopScale has run.
            return _scaleRequestID;
        }
        
        /// <summary>
        /// Helper: Extract a ManagedObject/NativeObject/RETypeDefinition from an InvokeRet-like value.
        /// </summary>
        private static object? ExtractFromInvokeRet(object? invokeRet)
        {
            try
            {
                // Null input gives null. An input that already is a ManagedObject is returned
                // unchanged.
                if (invokeRet == null) return null;
                
                // Try to treat as ManagedObject first
                var mo = invokeRet as ManagedObject;
                if (mo != null) 
                {
                    return mo;
                }
                
                // Try reflection for Ptr/Type-like fields
                var type = invokeRet.GetType();
                // Otherwise it looks for a public instance field named Ptr through .NET
                // reflection. nuint, nint or any convertible value is turned into a 64-bit
                // address, and an address of 0 is ignored.
                var ptrField = type.GetField("Ptr", BindingFlags.Instance | BindingFlags.Public);
                if (ptrField != null)
                {
                    var ptrVal = ptrField.GetValue(invokeRet);
                    if (ptrVal != null)
                    {
                        ulong addr = 0;
                        if (ptrVal is nuint nu) addr = nu;
                        else if (ptrVal is nint np) addr = (ulong)np;
                        else addr = Convert.ToUInt64(ptrVal);
                        if (addr != 0)
                        {
                            // The address is first tried as a managed object. If that fails, it is
                            // wrapped as a NativeObject typed as via.Camera from the type
                            // database, when that type can be found.
                            var mobj = ManagedObject.ToManagedObject(addr);
                            if (mobj != null) return mobj;
                            var td = API.GetTDB()?.FindType("via.Camera");
                            if (td != null)
                            {
                                return new NativeObject(addr, td);
                            }
                        }
                    }
                }
                // By this point the ManagedObject cast at the top has already failed, so this
                // returns null.
                return invokeRet as ManagedObject;
            }
            catch (Exception ex)
            {
                // Being static, the method logs through Logger rather than the instance LogError,
                // and returns null after any exception.
                Logger.LogError($"GameState: Error extracting from InvokeRet - {ex.Message}");
            }
            return null;
        }
        
        /// <summary>
        /// Sets the current scaling request ID
        /// </summary>
        public void SetScaleRequestId(int requestId, string requestID)
        {
            // Both forms of the request ID are set together and later cleared together by
            // StopScale.
            _scaleRequestId = requestId;
            _scaleRequestID = requestID;
        }
    }
}
