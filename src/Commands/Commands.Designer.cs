namespace Telrarex.Commands {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal partial class Commands {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Commands() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Telrarex.Commands.Commands", typeof(Commands).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string sibOrthogonalGridPlan_id {
            get {
                return ResourceManager.GetString("sibOrthogonalGridPlan_id", resourceCulture);
            }
        }

        internal static string sibBoundingForm_id {
            get {
                return ResourceManager.GetString("sibBoundingForm_id", resourceCulture);
            }
        }

        internal static string sibFormat_id {
            get {
                return ResourceManager.GetString("sibFormat_id", resourceCulture);
            }
        }

        internal static string sibHelp_id {
            get {
                return ResourceManager.GetString("sibHelp_id", resourceCulture);
            }
        }
        
        internal static string sibRegister_id {
            get {
                return ResourceManager.GetString("sibRegister_id", resourceCulture);
            }
        }
        
        internal static string sibUnregister_id {
            get {
                return ResourceManager.GetString("sibUnregister_id", resourceCulture);
            }
        }

        internal static string sibToggleOverrule_id {
            get {
                return ResourceManager.GetString("sibToggleOverrule_id", resourceCulture);
            }
        }
        
        #region Линии и надписи

        internal static string sibLineConstructionMark_id {
            get {
                return ResourceManager.GetString("sibLineConstructionMark_id", resourceCulture);
            }
        }

        internal static string sibLevelMark_id {
            get {
                return ResourceManager.GetString("sibLevelMark_id", resourceCulture);
            }
        }

        internal static string sibLevelMarkOnPlan_id {
            get {
                return ResourceManager.GetString("sibLevelMarkOnPlan_id", resourceCulture);
            }
        }

        internal static string sibEndMarker_id {
            get {
                return ResourceManager.GetString("sibEndMarker_id", resourceCulture);
            }
        }
        
        internal static string sibNodalSecantLeader_id {
            get {
                return ResourceManager.GetString("sibNodalSecantLeader_id", resourceCulture);
            }
        }

        internal static string sibNodalLeader_id {
            get {
                return ResourceManager.GetString("sibNodalLeader_id", resourceCulture);
            }
        }

        internal static string sibChainLeader_id {
            get {
                return ResourceManager.GetString("sibChainLeader_id", resourceCulture);
            }
        }

        internal static string sibStageLeader_id {
            get {
                return ResourceManager.GetString("sibStageLeader_id", resourceCulture);
            }
        }

        internal static string sibPositionalMark_id {
            get {
                return ResourceManager.GetString("sibPositionalMark_id", resourceCulture);
            }
        }

        internal static string sibNodeMark_id {
            get {
                return ResourceManager.GetString("sibNodeMark_id", resourceCulture);
            }
        }

        internal static string sibRevisionMark_id {
            get {
                return ResourceManager.GetString("sibRevisionMark_id", resourceCulture);
            }
        }

        internal static string sibPositionalLeader_id {
            get {
                return ResourceManager.GetString("sibPositionalLeader_id", resourceCulture);
            }
        }

        internal static string sibFragmentMark_id {
            get {
                return ResourceManager.GetString("sibFragmentMark_id", resourceCulture);
            }
        }

        internal static string sibSeparateAxis_id {
            get {
                return ResourceManager.GetString("sibSeparateAxis_id", resourceCulture);
            }
        }

        #endregion

        #region Дополнительное оборудование

        internal static string sibHoleFilling_id {
            get {
                return ResourceManager.GetString("sibHoleFilling_id", resourceCulture);
            }
        }

        internal static string sibBasicInscription_id {
            get {
                return ResourceManager.GetString("sibBasicInscription_id", resourceCulture);
            }
        }

        internal static string sibAllocationRange_id {
            get {
                return ResourceManager.GetString("sibAllocationRange_id", resourceCulture);
            }
        }

        internal static string sibBreaking_id {
            get {
                return ResourceManager.GetString("sibBreaking_id", resourceCulture);
            }
        }

        internal static string sibDipMark_id {
            get {
                return ResourceManager.GetString("sibDipMark_id", resourceCulture);
            }
        }

        internal static string sibOGPEdit_id {
            get {
                return ResourceManager.GetString("sibOGPEdit_id", resourceCulture);
            }
        }
        
        #endregion

        internal static string sibPurgeStyles_id {
            get {
                return ResourceManager.GetString("sibPurgeStyles_id", resourceCulture);
            }
        }
        
        #region Сварка элементов

        internal static string sibWeldJoint_id {
            get {
                return ResourceManager.GetString("sibWeldJoint_id", resourceCulture);
            }
        }

        #endregion

        internal static string sibRegisterTable_id {
            get {
                return ResourceManager.GetString("sibRegisterTable_id", resourceCulture);
            }
        }
        internal static string sibCrestedLeader_id {
            get {
                return ResourceManager.GetString("sibCrestedLeader_id", resourceCulture);
            }
        }

        internal static string sibGOSTLinetype_id {
            get {
                return ResourceManager.GetString("sibGOSTLinetype_id", resourceCulture);
            }
        }

        internal static string sibStyles_id {
            get {
                return ResourceManager.GetString("sibStyles_id", resourceCulture);
            }
        }
        internal static string sibOptions_id {
            get {
                return ResourceManager.GetString("sibOptions_id", resourceCulture);
            }
        }
        internal static string sibProperties_id {
            get {
                return ResourceManager.GetString("sibProperties_id", resourceCulture);
            }
        }
        internal static string sibNotImplementedYet_id {
            get {
                return ResourceManager.GetString("sibNotImplementedYet_id", resourceCulture);
            }
        }

        internal static string sibWeldAssembly_id {
            get {
                return ResourceManager.GetString("sibWeldAssembly_id", resourceCulture);
            }
        }

        internal static string sibDeadJoint_id {
            get {
                return ResourceManager.GetString("sibDeadJoint_id", resourceCulture);
            }
        }

        internal static string sibWeldLeg_id {
            get {
                return ResourceManager.GetString("sibWeldLeg_id", resourceCulture);
            }
        }
    }
}
